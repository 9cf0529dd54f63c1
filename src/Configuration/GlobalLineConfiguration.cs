/*
 * Reads a configuration section with a required login service address, an optional data service
 * address, a required interface module and optional proxy settings. Each address and the module
 * are elements carrying one required "value" attribute. The proxy element has a required mode plus
 * address, user name, password and domain, which default to empty strings. All values are read and
 * written through the base indexer under the attribute names held in the constants.
 */
using System.Configuration;
using System.Diagnostics;

namespace IXVANOR.Cam.DataService.ValteRia.Configuration
{
    public class GlobalLineConfiguration : ConfigurationSection
    {
        private const string _loginServiceAddress = "loginServiceAddress";
        private const string _dataServiceAddress = "dataServiceAddress";
        private const string _interfaceModule = "interfaceModule";
        private const string _proxySettings = "proxySettings";

        /// <summary>
        /// Loading the section fails if this element is absent, as it is marked required.
        /// </summary>
        [ConfigurationProperty(_loginServiceAddress, IsRequired = true, IsKey = true)]
        public GlobalLineConfigurationElement LoginServiceAddress 
        {
            get { return (GlobalLineConfigurationElement)base[_loginServiceAddress]; }
        }

        /// <summary>
        /// This element may be left out of the file.
        /// </summary>
        [ConfigurationProperty(_dataServiceAddress, IsRequired = false, IsKey = true, DefaultValue = null)]
        public GlobalLineConfigurationElement DataServiceAddress 
        {
            get { return (GlobalLineConfigurationElement)base[_dataServiceAddress]; }
        }

        [ConfigurationProperty(_interfaceModule, IsRequired = true, IsKey = true)]
        public GlobalLineConfigurationElement InterfaceModule
        {
            get { return (GlobalLineConfigurationElement)base[_interfaceModule]; }
        }

        /// <summary>
        /// Unlike the other properties, this one also has a setter, so code can replace the proxy
        /// settings after loading.
        /// </summary>
        [ConfigurationProperty(_proxySettings, IsRequired = false, DefaultValue = null)]
        public ProxySettingsElement ProxySettings
        {
            get { return (ProxySettingsElement)base[_proxySettings]; }
            set { base[_proxySettings] = value; }
        }
    }

    public class GlobalLineConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// Required here, so an element written without a value attribute is rejected when it is
        /// loaded.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = true)]
        public string Value
        {
            get { return (string)base["value"]; }
            set { base["value"] = value; }
        }
    }

    [DebuggerDisplay("Mode: {Mode} Address: {Address} Username: {Username} Password: {Password} Domain: {Domain}")]
    public class ProxySettingsElement : ConfigurationElement
    {
        private const string _mode = "mode";
        private const string _address = "address";
        private const string _username = "username";
        private const string _password = "password";
        private const string _domain = "domain";

        /// <summary>
        /// Each new element starts with Mode set to ProxyMode.Off.
        /// </summary>
        public ProxySettingsElement()
        {
            this.Mode = ProxyMode.Off;
        }

        [ConfigurationProperty(_mode, IsRequired = true)]
        public ProxyMode Mode
        {
            get { return (ProxyMode)base[_mode]; }
            set { base[_mode] = value; }
        }
        
        /// <summary>
        /// Left unset, this and the other optional proxy attributes read as empty strings rather
        /// than null.
        /// </summary>
        [ConfigurationProperty(_address, IsRequired = false, DefaultValue = "")]
        public string Address
        {
            get { return (string)base[_address]; }
            set { base[_address] = value; }
        }

        [ConfigurationProperty(_username, IsRequired = false, DefaultValue = "")]
        public string Username
        {
            get { return (string)base[_username]; }
            set { base[_username] = value; }
        }

        [ConfigurationProperty(_password, IsRequired = false, DefaultValue = "")]
        public string Password
        {
            get { return (string)base[_password]; }
            set { base[_password] = value; }
        }

        [ConfigurationProperty(_domain, IsRequired = false, DefaultValue = "")]
        public string Domain
        {
            get { return (string)base[_domain]; }
            set { base[_domain] = value; }
        }
    }
}
