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
    public class IPV4_ENTRY {
        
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
        public IPV4_ADDRESS_TYPE ip_address {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE subnet_mask {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE default_gateway {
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
        public IPV4_ADDRESS_TYPE primary_dns_server {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE secoundary_dns_server {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE is_use_wins_server_from_dhcp {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool is_use_wins_server_from_dhcpSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE primary_wins_server {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE secoundary_wins_server {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE bonjour {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool bonjourSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string bonjour_name {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE auto_ip {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool auto_ipSpecified {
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
        public IPV4_ADDRESS_TYPE primary_dns_search_suffix {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE secoundary_dns_search_suffix {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE is_use_host_name_from_dhcp {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool is_use_host_name_from_dhcpSpecified {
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
        public IPV4_ADDRESS_TYPE ip_address_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE subnet_mask_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public string domain_name_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE auto_ip_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool auto_ip_for_wirelessSpecified {
            get;
            set;
        }
    }
}
