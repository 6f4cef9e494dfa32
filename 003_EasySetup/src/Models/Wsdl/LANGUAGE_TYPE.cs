namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public enum LANGUAGE_TYPE {
        
        /// <summary>
        /// Member names are sent as the text; ARABIC is first, so an unset language goes out as
        /// ARABIC.
        /// </summary>
        ARABIC,
        CATALONIA,
        SIMPLIFIED_CHINESE,
        TRADITIONAL_CHINESE,
        CZECH,
        DANISH,
        DUTCH,
        ENGLISH,
        FINNISH,
        FRENCH,
        GERMAN,
        GREEK,
        HEBREW,
        HUNGARIAN,
        JAPANESE,
        ITALIAN,
        KOREAN,
        NORWEGIAN,
        POLISH,
        PORTUGUESE_BRAZILIAN,
        PORTUGUESE,
        ROMANIA,
        RUSSIAN,
        SPANISH,
        SWEDISH,
        THAI,
        TURKISH,
        VIETNAMESE,
    }
}
