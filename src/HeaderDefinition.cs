using Newtonsoft.Json;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Meta voor JSON class.
    /// </summary>
    class HeaderDefinition
    {
        #region Internal auto-properties -------------------------------------------------

        /// <summary>
        /// ORID van gewenste HeaderHeader (class).
        /// </summary>
        [JsonProperty("ORID")]
        internal string ORID;

        /// <summary>
        /// ORID van KoppelHeader.
        /// ORID van NaamdefinitieBasis.
        /// </summary>
        [JsonProperty("HeaderLink")]
        internal string HeaderLink;

        /// <summary>
        /// Naam koppelheader.
        /// Naam headertemplate.
        /// </summary>
        [JsonProperty("HeaderLinkORID")]
        internal string HeaderLinkORID;

        /// <summary>
        /// ORID van HeaderTemplate.
        /// ORID van NaamdefinitieModel1 of NaamdefinitieModel2.
        /// </summary>
        [JsonProperty("TemplateORID")]
        internal string TemplateORID;

        /// <summary>
        /// Omschrijving HeaderTemplate.
        /// </summary>
        [JsonProperty("Description")]
        internal string Description;

        /// <summary>
        /// Codering header.
        /// </summary>
        [JsonProperty("Code")]
        internal string Code;

        /// <summary>
        /// Zichtbaarheid header.
        /// </summary>
        [JsonProperty("Wildcard")]
        internal string Wildcard;

        #endregion
    }
}
