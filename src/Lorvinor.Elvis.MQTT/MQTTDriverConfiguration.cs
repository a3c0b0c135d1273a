/*
 * Holds the MQTT driver's settings: broker host and port, TLS, client certificate lookup,
 * credentials, topic prefix and an optional XML file with payload settings. The ShouldSerialize
 * methods follow the serializer convention of leaving a property out when they return false, so a
 * zero port and empty strings are omitted from saved configurations.
 */
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.MQTT
{
    public class MQTTDriverConfiguration : ProcessDriverConfiguration
    {
        public MQTTDriverConfiguration() : base()
        {
            CertificateStore = StoreLocation.LocalMachine;
        }

        public string ConfigFile { get; set; }

        public string HostName { get; set; }

        /// <summary>
        /// Zero means the driver picks 1883, or 8883 when Secure.
        /// </summary>
        public int Port { get; set; }

        public bool ShouldSerializePort()
        {
            return Port != 0;
        }

        public bool Secure { get; set; }

        [DefaultValue(StoreLocation.LocalMachine)]
        public StoreLocation CertificateStore { get; set; }

        /// <summary>
        /// Subject name searched in CertificateStore, which defaults to the local machine store.
        /// </summary>
        public string ClientCertificateName { get; set; }

        public bool ShouldSerializeClientCertificateName()
        {
            return !string.IsNullOrEmpty(ClientCertificateName);
        }

        [SecurityRelevant(SecurityRelevanceLevel.Medium)]
        public string UserName { get; set; }

        public bool ShouldSerializeUserName()
        {
            return !string.IsNullOrEmpty(UserName);
        }

        [SecurityRelevant(SecurityRelevanceLevel.Secret)]
        public string Password { get; set; }

        public bool ShouldSerializePassword()
        {
            return !string.IsNullOrEmpty(Password);
        }

        public string Prefix { get; set; }

        public bool ShouldSerializePrefix()
        {
            return !string.IsNullOrEmpty(Prefix);
        }
    }
}
