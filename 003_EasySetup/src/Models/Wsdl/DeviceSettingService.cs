namespace EasySetup.Models.Wsdl {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Xml.Schema;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class TCPIP_GENERAL_ENTRY {
        
        private ETHER_MODE_TYPE ether_modeField;
        
        private bool ether_modeFieldSpecified;
        
        private string host_nameField;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ddnsField;
        
        private bool ddnsFieldSpecified;
        
        private string netbios_nameField;
        
        private bool netbios_nameFieldSpecified;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode_for_wirelessField;
        
        private bool protocol_mode_for_wirelessFieldSpecified;
        
        public ETHER_MODE_TYPE ether_mode {
            get {
                return this.ether_modeField;
            }
            set {
                this.ether_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ether_modeSpecified {
            get {
                return this.ether_modeFieldSpecified;
            }
            set {
                this.ether_modeFieldSpecified = value;
            }
        }
        
        public string host_name {
            get {
                return this.host_nameField;
            }
            set {
                this.host_nameField = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ddns {
            get {
                return this.ddnsField;
            }
            set {
                this.ddnsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ddnsSpecified {
            get {
                return this.ddnsFieldSpecified;
            }
            set {
                this.ddnsFieldSpecified = value;
            }
        }
        
        public string netbios_name {
            get {
                return this.netbios_nameField;
            }
            set {
                this.netbios_nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool netbios_nameSpecified {
            get {
                return this.netbios_nameFieldSpecified;
            }
            set {
                this.netbios_nameFieldSpecified = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode_for_wireless {
            get {
                return this.protocol_mode_for_wirelessField;
            }
            set {
                this.protocol_mode_for_wirelessField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_mode_for_wirelessSpecified {
            get {
                return this.protocol_mode_for_wirelessFieldSpecified;
            }
            set {
                this.protocol_mode_for_wirelessFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class ESCL_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;

        private AVAILABLE_NETWORK_TYPE[] available_networkField;

        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get {
                return this.available_networkField;
            }
            set {
                this.available_networkField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class ESCLS_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;
        
        private AVAILABLE_NETWORK_TYPE[] available_networkField;        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get {
                return this.available_networkField;
            }
            set {
                this.available_networkField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class NETWORK_SETTING_ENTRY {
        
        private TCPIP_GENERAL_ENTRY tcpip_generalField;
        
        private IPV4_ENTRY ipv4Field;
        
        private IPV4_FILTER_ENTRY[] ipv4_filterField;
        
        private IPV6_ENTRY ipv6Field;
        
        private IPV6_FILTER_ENTRY[] ipv6_filterField;
        
        private NETBEUI_ENTRY netbeuiField;
        
        private NETWARE_ENTRY netwareField;
        
        private LOGICAL_PRINTER_ENTRY[] logical_printerField;
        
        private IPP_ENTRY ippField;
        
        private IPPS_ENTRY ippsField;
        
        private APPLETALK_ENTRY appletalkField;
        
        private POP3_ENTRY pop3Field;
        
        private POP3_USER_ENTRY[] pop3_usersField;
        
        private SMTP_ENTRY smtpField;
        
        private EMAIL_ENTRY emailField;
        
        private SMB_ENTRY smbField;
        
        private FTP_ENTRY ftpField;
        
        private LDAP_ENTRY ldapField;
        
        private SNTP_ENTRY sntpField;
        
        private SNMP_V1_V2_ENTRY snmp_v1_v2cField;
        
        private SNMP_V3_ENTRY snmp_v3Field;
        
        private WSD_SCAN_ENTRY wsd_scanField;
        
        private WSD_PRINT_ENTRY wsd_printField;
        
        private SECURE_PROTOCOLS_ENTRY secure_protocolsField;
        
        private IEEE_802_1X_ENTRY ieee_802_1xField;
        
        private IPSEC_ENTRY ipsecField;
        
        private IPSEC_RULE_ENTRY[] ipsec_rulesField;
        
        private LPD_ENTRY lpdField;
        
        private RAW_ENTRY rawField;
        
        private THINPRINT_ENTRY thinprintField;
        
        private HTTP_ENTRY httpField;
        
        private ENHANCED_WSD_ENTRY enhanced_wsdField;
        
        private FTP_SERVER_ENTRY ftp_serverField;
        
        private DSM_ENTRY dsmField;
        
        private IPP_AUTHENTICATION_ENTRY ipp_authenticationField;
        
        private LLTD_ENTRY llltdField;
        
        private GOOGLE_CLOUD_PRINT_ENTRY google_cloud_printField;
        
        private HTTP_PROXY_ENTRY http_proxyField;
        
        private WIRELESS_LAN_ENTRY wireless_lanField;
        
        private ESCL_ENTRY esclField;
        
        private ESCLS_ENTRY esclsField;
        
        private IPV4_FILTER_ENTRY[] ipv4_filter_for_wirelessField;
        
        private IPV6_FILTER_ENTRY[] ipv6_filter_for_wirelessField;
        
        private PRIORITY_NETWORK_ENTRY priority_networkField;
        
        private REST_ENTRY restField;
        
        public TCPIP_GENERAL_ENTRY tcpip_general {
            get {
                return this.tcpip_generalField;
            }
            set {
                this.tcpip_generalField = value;
            }
        }
        
        public IPV4_ENTRY ipv4 {
            get {
                return this.ipv4Field;
            }
            set {
                this.ipv4Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ipv4_filter")]
        public IPV4_FILTER_ENTRY[] ipv4_filter {
            get {
                return this.ipv4_filterField;
            }
            set {
                this.ipv4_filterField = value;
            }
        }
        
        public IPV6_ENTRY ipv6 {
            get {
                return this.ipv6Field;
            }
            set {
                this.ipv6Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ipv6_filter")]
        public IPV6_FILTER_ENTRY[] ipv6_filter {
            get {
                return this.ipv6_filterField;
            }
            set {
                this.ipv6_filterField = value;
            }
        }
        
        public NETBEUI_ENTRY netbeui {
            get {
                return this.netbeuiField;
            }
            set {
                this.netbeuiField = value;
            }
        }
        
        public NETWARE_ENTRY netware {
            get {
                return this.netwareField;
            }
            set {
                this.netwareField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("logical_printer")]
        public LOGICAL_PRINTER_ENTRY[] logical_printer {
            get {
                return this.logical_printerField;
            }
            set {
                this.logical_printerField = value;
            }
        }
        
        public IPP_ENTRY ipp {
            get {
                return this.ippField;
            }
            set {
                this.ippField = value;
            }
        }
        
        public IPPS_ENTRY ipps {
            get {
                return this.ippsField;
            }
            set {
                this.ippsField = value;
            }
        }
        
        public APPLETALK_ENTRY appletalk {
            get {
                return this.appletalkField;
            }
            set {
                this.appletalkField = value;
            }
        }
        
        public POP3_ENTRY pop3 {
            get {
                return this.pop3Field;
            }
            set {
                this.pop3Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("pop3_users")]
        public POP3_USER_ENTRY[] pop3_users {
            get {
                return this.pop3_usersField;
            }
            set {
                this.pop3_usersField = value;
            }
        }
        
        public SMTP_ENTRY smtp {
            get {
                return this.smtpField;
            }
            set {
                this.smtpField = value;
            }
        }
        
        public EMAIL_ENTRY email {
            get {
                return this.emailField;
            }
            set {
                this.emailField = value;
            }
        }
        
        public SMB_ENTRY smb {
            get {
                return this.smbField;
            }
            set {
                this.smbField = value;
            }
        }
        
        public FTP_ENTRY ftp {
            get {
                return this.ftpField;
            }
            set {
                this.ftpField = value;
            }
        }
        
        public LDAP_ENTRY ldap {
            get {
                return this.ldapField;
            }
            set {
                this.ldapField = value;
            }
        }
        
        public SNTP_ENTRY sntp {
            get {
                return this.sntpField;
            }
            set {
                this.sntpField = value;
            }
        }
        
        public SNMP_V1_V2_ENTRY snmp_v1_v2c {
            get {
                return this.snmp_v1_v2cField;
            }
            set {
                this.snmp_v1_v2cField = value;
            }
        }
        
        public SNMP_V3_ENTRY snmp_v3 {
            get {
                return this.snmp_v3Field;
            }
            set {
                this.snmp_v3Field = value;
            }
        }
        
        public WSD_SCAN_ENTRY wsd_scan {
            get {
                return this.wsd_scanField;
            }
            set {
                this.wsd_scanField = value;
            }
        }
        
        public WSD_PRINT_ENTRY wsd_print {
            get {
                return this.wsd_printField;
            }
            set {
                this.wsd_printField = value;
            }
        }
        
        public SECURE_PROTOCOLS_ENTRY secure_protocols {
            get {
                return this.secure_protocolsField;
            }
            set {
                this.secure_protocolsField = value;
            }
        }
        
        public IEEE_802_1X_ENTRY ieee_802_1x {
            get {
                return this.ieee_802_1xField;
            }
            set {
                this.ieee_802_1xField = value;
            }
        }
        
        public IPSEC_ENTRY ipsec {
            get {
                return this.ipsecField;
            }
            set {
                this.ipsecField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ipsec_rules")]
        public IPSEC_RULE_ENTRY[] ipsec_rules {
            get {
                return this.ipsec_rulesField;
            }
            set {
                this.ipsec_rulesField = value;
            }
        }
        
        public LPD_ENTRY lpd {
            get {
                return this.lpdField;
            }
            set {
                this.lpdField = value;
            }
        }
        
        public RAW_ENTRY raw {
            get {
                return this.rawField;
            }
            set {
                this.rawField = value;
            }
        }
        
        public THINPRINT_ENTRY thinprint {
            get {
                return this.thinprintField;
            }
            set {
                this.thinprintField = value;
            }
        }
        
        public HTTP_ENTRY http {
            get {
                return this.httpField;
            }
            set {
                this.httpField = value;
            }
        }
        
        public ENHANCED_WSD_ENTRY enhanced_wsd {
            get {
                return this.enhanced_wsdField;
            }
            set {
                this.enhanced_wsdField = value;
            }
        }
        
        public FTP_SERVER_ENTRY ftp_server {
            get {
                return this.ftp_serverField;
            }
            set {
                this.ftp_serverField = value;
            }
        }
        
        public DSM_ENTRY dsm {
            get {
                return this.dsmField;
            }
            set {
                this.dsmField = value;
            }
        }
        
        public IPP_AUTHENTICATION_ENTRY ipp_authentication {
            get {
                return this.ipp_authenticationField;
            }
            set {
                this.ipp_authenticationField = value;
            }
        }
        
        public LLTD_ENTRY lltd {
            get {
                return this.llltdField;
            }
            set {
                this.llltdField = value;
            }
        }
        
        public GOOGLE_CLOUD_PRINT_ENTRY google_cloud_print {
            get {
                return this.google_cloud_printField;
            }
            set {
                this.google_cloud_printField = value;
            }
        }
        
        public HTTP_PROXY_ENTRY http_proxy {
            get {
                return this.http_proxyField;
            }
            set {
                this.http_proxyField = value;
            }
        }
        
        public WIRELESS_LAN_ENTRY wireless_lan {
            get {
                return this.wireless_lanField;
            }
            set {
                this.wireless_lanField = value;
            }
        }
        
        public ESCL_ENTRY escl {
            get {
                return this.esclField;
            }
            set {
                this.esclField = value;
            }
        }
        
        public ESCLS_ENTRY escls {
            get {
                return this.esclsField;
            }
            set {
                this.esclsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ipv4_filter_for_wireless")]
        public IPV4_FILTER_ENTRY[] ipv4_filter_for_wireless {
            get {
                return this.ipv4_filter_for_wirelessField;
            }
            set {
                this.ipv4_filter_for_wirelessField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ipv6_filter_for_wireless")]
        public IPV6_FILTER_ENTRY[] ipv6_filter_for_wireless {
            get {
                return this.ipv6_filter_for_wirelessField;
            }
            set {
                this.ipv6_filter_for_wirelessField = value;
            }
        }
        
        public PRIORITY_NETWORK_ENTRY priority_network {
            get {
                return this.priority_networkField;
            }
            set {
                this.priority_networkField = value;
            }
        }
        
        public REST_ENTRY rest {
            get {
                return this.restField;
            }
            set {
                this.restField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class GOOGLE_CLOUD_PRINT_ENTRY {
        
        private string printer_nameField;
        
        private string privet_local_discoveryField;
        
        private string privet_local_printField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string printer_name {
            get {
                return this.printer_nameField;
            }
            set {
                this.printer_nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string privet_local_discovery {
            get {
                return this.privet_local_discoveryField;
            }
            set {
                this.privet_local_discoveryField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string privet_local_print {
            get {
                return this.privet_local_printField;
            }
            set {
                this.privet_local_printField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class WIRELESS_LAN_IEEE_802_1X_ENTRY {
        
        private IEEE_802_1X_AUTHENTICATION_TYPE authentication_modeField;
        
        private bool authentication_modeFieldSpecified;
        
        private string user_nameField;
        
        private string passwordField;
        
        private IEEE_802_1X_INNER_PROTOCOL_TYPE inner_protocolField;
        
        private bool inner_protocolFieldSpecified;
        
        private string common_nameField;
        
        private IEEE_802_1X_COMMON_NAME_CHECK_TYPE check_modeField;
        
        private bool check_modeFieldSpecified;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE expiration_verificationField;
        
        private bool expiration_verificationFieldSpecified;
        
        public IEEE_802_1X_AUTHENTICATION_TYPE authentication_mode {
            get {
                return this.authentication_modeField;
            }
            set {
                this.authentication_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_modeSpecified {
            get {
                return this.authentication_modeFieldSpecified;
            }
            set {
                this.authentication_modeFieldSpecified = value;
            }
        }
        
        public string user_name {
            get {
                return this.user_nameField;
            }
            set {
                this.user_nameField = value;
            }
        }
        
        public string password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        public IEEE_802_1X_INNER_PROTOCOL_TYPE inner_protocol {
            get {
                return this.inner_protocolField;
            }
            set {
                this.inner_protocolField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool inner_protocolSpecified {
            get {
                return this.inner_protocolFieldSpecified;
            }
            set {
                this.inner_protocolFieldSpecified = value;
            }
        }
        
        public string common_name {
            get {
                return this.common_nameField;
            }
            set {
                this.common_nameField = value;
            }
        }
        
        public IEEE_802_1X_COMMON_NAME_CHECK_TYPE check_mode {
            get {
                return this.check_modeField;
            }
            set {
                this.check_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool check_modeSpecified {
            get {
                return this.check_modeFieldSpecified;
            }
            set {
                this.check_modeFieldSpecified = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE expiration_verification {
            get {
                return this.expiration_verificationField;
            }
            set {
                this.expiration_verificationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expiration_verificationSpecified {
            get {
                return this.expiration_verificationFieldSpecified;
            }
            set {
                this.expiration_verificationFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class WIFI_DIRECT_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE wifi_direct_modeField;
        
        private bool wifi_direct_modeFieldSpecified;
        
        private IPV4_ADDRESS_TYPE ip_addressField;
        
        private string device_nameField;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE persistent_groupField;
        
        private bool persistent_groupFieldSpecified;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE auto_disconnectField;
        
        private bool auto_disconnectFieldSpecified;
        
        private int auto_disconnect_dayField;
        
        private bool auto_disconnect_dayFieldSpecified;
        
        private int auto_disconnect_hourField;
        
        private bool auto_disconnect_hourFieldSpecified;
        
        private int auto_disconnect_minField;
        
        private bool auto_disconnect_minFieldSpecified;
        
        private WIFI_DIRECT_SECURITY_TYPE securityField;
        
        private bool securityFieldSpecified;
        
        private WIFI_DIRECT_ENCRYPTION_ALGORITHM_TYPE encryption_algorithmField;
        
        private bool encryption_algorithmFieldSpecified;
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE wifi_direct_mode {
            get {
                return this.wifi_direct_modeField;
            }
            set {
                this.wifi_direct_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool wifi_direct_modeSpecified {
            get {
                return this.wifi_direct_modeFieldSpecified;
            }
            set {
                this.wifi_direct_modeFieldSpecified = value;
            }
        }
        
        public IPV4_ADDRESS_TYPE ip_address {
            get {
                return this.ip_addressField;
            }
            set {
                this.ip_addressField = value;
            }
        }
        
        public string device_name {
            get {
                return this.device_nameField;
            }
            set {
                this.device_nameField = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE persistent_group {
            get {
                return this.persistent_groupField;
            }
            set {
                this.persistent_groupField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool persistent_groupSpecified {
            get {
                return this.persistent_groupFieldSpecified;
            }
            set {
                this.persistent_groupFieldSpecified = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE auto_disconnect {
            get {
                return this.auto_disconnectField;
            }
            set {
                this.auto_disconnectField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool auto_disconnectSpecified {
            get {
                return this.auto_disconnectFieldSpecified;
            }
            set {
                this.auto_disconnectFieldSpecified = value;
            }
        }
        
        public int auto_disconnect_day {
            get {
                return this.auto_disconnect_dayField;
            }
            set {
                this.auto_disconnect_dayField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool auto_disconnect_daySpecified {
            get {
                return this.auto_disconnect_dayFieldSpecified;
            }
            set {
                this.auto_disconnect_dayFieldSpecified = value;
            }
        }
        
        public int auto_disconnect_hour {
            get {
                return this.auto_disconnect_hourField;
            }
            set {
                this.auto_disconnect_hourField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool auto_disconnect_hourSpecified {
            get {
                return this.auto_disconnect_hourFieldSpecified;
            }
            set {
                this.auto_disconnect_hourFieldSpecified = value;
            }
        }
        
        public int auto_disconnect_min {
            get {
                return this.auto_disconnect_minField;
            }
            set {
                this.auto_disconnect_minField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool auto_disconnect_minSpecified {
            get {
                return this.auto_disconnect_minFieldSpecified;
            }
            set {
                this.auto_disconnect_minFieldSpecified = value;
            }
        }
        
        public WIFI_DIRECT_SECURITY_TYPE security {
            get {
                return this.securityField;
            }
            set {
                this.securityField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool securitySpecified {
            get {
                return this.securityFieldSpecified;
            }
            set {
                this.securityFieldSpecified = value;
            }
        }
        
        public WIFI_DIRECT_ENCRYPTION_ALGORITHM_TYPE encryption_algorithm {
            get {
                return this.encryption_algorithmField;
            }
            set {
                this.encryption_algorithmField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool encryption_algorithmSpecified {
            get {
                return this.encryption_algorithmFieldSpecified;
            }
            set {
                this.encryption_algorithmFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class WIRELESS_LAN_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE wireless_lan_modeField;
        
        private bool wireless_lan_modeFieldSpecified;
        
        private string ssidField;
        
        private WIRELESS_LAN_AUTHENTICATION_TYPE authenticationField;
        
        private bool authenticationFieldSpecified;
        
        private string wep_keyField;
        
        private string pre_shared_keyField;
        
        private WIRELESS_LAN_ENCRYPTION_TYPE encryption_modeField;
        
        private bool encryption_modeFieldSpecified;
        
        private WIRELESS_LAN_ENCRYPTION_ALGORITHM_TYPE encryption_algorithmField;
        
        private bool encryption_algorithmFieldSpecified;
        
        private WIRELESS_LAN_WEP_KEY_INDEX_TYPE wep_key_default_indexField;
        
        private bool wep_key_default_indexFieldSpecified;
        
        private WIRELESS_LAN_IEEE_802_1X_ENTRY ieee_802_1x_informationField;
        
        private WIFI_DIRECT_ENTRY wifi_direct_informationField;
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE wireless_lan_mode {
            get {
                return this.wireless_lan_modeField;
            }
            set {
                this.wireless_lan_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool wireless_lan_modeSpecified {
            get {
                return this.wireless_lan_modeFieldSpecified;
            }
            set {
                this.wireless_lan_modeFieldSpecified = value;
            }
        }
        
        public string ssid {
            get {
                return this.ssidField;
            }
            set {
                this.ssidField = value;
            }
        }
        
        public WIRELESS_LAN_AUTHENTICATION_TYPE authentication {
            get {
                return this.authenticationField;
            }
            set {
                this.authenticationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authenticationSpecified {
            get {
                return this.authenticationFieldSpecified;
            }
            set {
                this.authenticationFieldSpecified = value;
            }
        }
        
        public string wep_key {
            get {
                return this.wep_keyField;
            }
            set {
                this.wep_keyField = value;
            }
        }
        
        public string pre_shared_key {
            get {
                return this.pre_shared_keyField;
            }
            set {
                this.pre_shared_keyField = value;
            }
        }
        
        public WIRELESS_LAN_ENCRYPTION_TYPE encryption_mode {
            get {
                return this.encryption_modeField;
            }
            set {
                this.encryption_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool encryption_modeSpecified {
            get {
                return this.encryption_modeFieldSpecified;
            }
            set {
                this.encryption_modeFieldSpecified = value;
            }
        }
        
        public WIRELESS_LAN_ENCRYPTION_ALGORITHM_TYPE encryption_algorithm {
            get {
                return this.encryption_algorithmField;
            }
            set {
                this.encryption_algorithmField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool encryption_algorithmSpecified {
            get {
                return this.encryption_algorithmFieldSpecified;
            }
            set {
                this.encryption_algorithmFieldSpecified = value;
            }
        }
        
        public WIRELESS_LAN_WEP_KEY_INDEX_TYPE wep_key_default_index {
            get {
                return this.wep_key_default_indexField;
            }
            set {
                this.wep_key_default_indexField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool wep_key_default_indexSpecified {
            get {
                return this.wep_key_default_indexFieldSpecified;
            }
            set {
                this.wep_key_default_indexFieldSpecified = value;
            }
        }
        
        public WIRELESS_LAN_IEEE_802_1X_ENTRY ieee_802_1x_information {
            get {
                return this.ieee_802_1x_informationField;
            }
            set {
                this.ieee_802_1x_informationField = value;
            }
        }
        
        public WIFI_DIRECT_ENTRY wifi_direct_information {
            get {
                return this.wifi_direct_informationField;
            }
            set {
                this.wifi_direct_informationField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class PROXY_ACCOUNT_ENTRY {
        
        private SERVICE_TYPE service_typeField;
        
        private string user_nameField;
        
        private string passwordField;
        
        public SERVICE_TYPE service_type {
            get {
                return this.service_typeField;
            }
            set {
                this.service_typeField = value;
            }
        }
        
        public string user_name {
            get {
                return this.user_nameField;
            }
            set {
                this.user_nameField = value;
            }
        }
        
        public string password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class HTTP_PROXY_ENTRY {
        
        private PROXY_MODE_TYPE proxy_modeField;
        
        private string proxy_server_name_httpField;
        
        private int proxy_port_number_httpField;
        
        private bool proxy_port_number_httpFieldSpecified;
        
        private string proxy_server_name_sslField;
        
        private int proxy_port_number_sslField;
        
        private bool proxy_port_number_sslFieldSpecified;
        
        private string not_use_proxyField;
        
        private PROXY_ACCOUNT_ENTRY[] proxy_accountField;
        
        public PROXY_MODE_TYPE proxy_mode {
            get {
                return this.proxy_modeField;
            }
            set {
                this.proxy_modeField = value;
            }
        }
        
        public string proxy_server_name_http {
            get {
                return this.proxy_server_name_httpField;
            }
            set {
                this.proxy_server_name_httpField = value;
            }
        }
        
        public int proxy_port_number_http {
            get {
                return this.proxy_port_number_httpField;
            }
            set {
                this.proxy_port_number_httpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool proxy_port_number_httpSpecified {
            get {
                return this.proxy_port_number_httpFieldSpecified;
            }
            set {
                this.proxy_port_number_httpFieldSpecified = value;
            }
        }
        
        public string proxy_server_name_ssl {
            get {
                return this.proxy_server_name_sslField;
            }
            set {
                this.proxy_server_name_sslField = value;
            }
        }
        
        public int proxy_port_number_ssl {
            get {
                return this.proxy_port_number_sslField;
            }
            set {
                this.proxy_port_number_sslField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool proxy_port_number_sslSpecified {
            get {
                return this.proxy_port_number_sslFieldSpecified;
            }
            set {
                this.proxy_port_number_sslFieldSpecified = value;
            }
        }
        
        public string not_use_proxy {
            get {
                return this.not_use_proxyField;
            }
            set {
                this.not_use_proxyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("proxy_account")]
        public PROXY_ACCOUNT_ENTRY[] proxy_account {
            get {
                return this.proxy_accountField;
            }
            set {
                this.proxy_accountField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class IPP_AUTHENTICATION_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE authentication_modeField;
        
        private bool authentication_modeFieldSpecified;
        
        private string default_user_nameField;
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE authentication_mode {
            get {
                return this.authentication_modeField;
            }
            set {
                this.authentication_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_modeSpecified {
            get {
                return this.authentication_modeFieldSpecified;
            }
            set {
                this.authentication_modeFieldSpecified = value;
            }
        }
        
        public string default_user_name {
            get {
                return this.default_user_nameField;
            }
            set {
                this.default_user_nameField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class LLTD_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocolField;
        
        private bool protocolFieldSpecified;

        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol {
            get {
                return this.protocolField;
            }
            set {
                this.protocolField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocolSpecified {
            get {
                return this.protocolFieldSpecified;
            }
            set {
                this.protocolFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class THINPRINT_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;
        
        private int port_numberField;
        
        private bool port_numberFieldSpecified;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ssl_modeField;
        
        private bool ssl_modeFieldSpecified;
        
        private AVAILABLE_NETWORK_TYPE[] available_networkField;
        
        private AVAILABLE_NETWORK_TYPE[] ssl_available_networkField;
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        public int port_number {
            get {
                return this.port_numberField;
            }
            set {
                this.port_numberField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool port_numberSpecified {
            get {
                return this.port_numberFieldSpecified;
            }
            set {
                this.port_numberFieldSpecified = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ssl_mode {
            get {
                return this.ssl_modeField;
            }
            set {
                this.ssl_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ssl_modeSpecified {
            get {
                return this.ssl_modeFieldSpecified;
            }
            set {
                this.ssl_modeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get {
                return this.available_networkField;
            }
            set {
                this.available_networkField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ssl_available_network")]
        public AVAILABLE_NETWORK_TYPE[] ssl_available_network {
            get {
                return this.ssl_available_networkField;
            }
            set {
                this.ssl_available_networkField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class FTP_SERVER_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;
        
        private AVAILABLE_NETWORK_TYPE[] available_networkField;

        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get {
                return this.available_networkField;
            }
            set {
                this.available_networkField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class ENHANCED_WSD_ENTRY {
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;
        
        private Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ssl_protocol_modeField;
        
        private bool ssl_protocol_modeFieldSpecified;
        
        private AVAILABLE_NETWORK_TYPE[] available_networkField;
        
        private AVAILABLE_NETWORK_TYPE[] ssl_available_networkField;
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        public Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ssl_protocol_mode {
            get {
                return this.ssl_protocol_modeField;
            }
            set {
                this.ssl_protocol_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ssl_protocol_modeSpecified {
            get {
                return this.ssl_protocol_modeFieldSpecified;
            }
            set {
                this.ssl_protocol_modeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get {
                return this.available_networkField;
            }
            set {
                this.available_networkField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ssl_available_network")]
        public AVAILABLE_NETWORK_TYPE[] ssl_available_network {
            get {
                return this.ssl_available_networkField;
            }
            set {
                this.ssl_available_networkField = value;
            }
        }
    }
}
