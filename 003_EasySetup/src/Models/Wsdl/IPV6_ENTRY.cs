namespace EasySetup.Models.Wsdl {
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class IPV6_ENTRY {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE manual_ip_address {
            get;
            set;
        }
        
        /// <remarks/>
        public int manual_ip_address_prefix_length {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool manual_ip_address_prefix_lengthSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE linklocal_ip_address {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("stateless_ip_address")]
        public IPV6_ADDRESS_TYPE[] stateless_ip_address {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("stateless_ip_address_prefix_length")]
        public int[] stateless_ip_address_prefix_length {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE stateful_ip_address {
            get;
            set;
        }
        
        /// <remarks/>
        public int stateful_ip_address_prefix_length {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool stateful_ip_address_prefix_lengthSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE ra {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool raSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE default_gateway {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE dhcp {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool dhcpSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string domain_name {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE is_use_dns_server_from_dhcp {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool is_use_dns_server_from_dhcpSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE primary_dns_server {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE secoundary_dns_server {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE dns_search_suffix_configuration_options {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool dns_search_suffix_configuration_optionsSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE primary_dns_search_suffix {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE secoundary_dns_search_suffix {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_mode_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE manual_ip_address_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public int manual_ip_address_prefix_length_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool manual_ip_address_prefix_length_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE ra_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ra_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE dhcp_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool dhcp_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string domain_name_for_wireless {
            get;
            set;
        }
    }
}
