/*
 * Payload encodings the MQTT driver can use for topics: plain text or JSON.
 */
namespace Lorvinor.Elvis.MQTT
{
    public enum MQTTContentType
    {
        Text,
        Json
    }
}
