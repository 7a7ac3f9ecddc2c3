/*
 * Plain carriers for JSON read with Newtonsoft.Json and for parameter data built from database
 * documents. JsonProperty attributes map JSON keys onto internal fields, so short keys such as CO
 * and RI fill CalculationOption and RecipeCodeIndex.
 */
using Newtonsoft.Json;
using Orient.Client;
using System.Collections.Generic;

namespace DynamoBIMCookbook
{
    internal class IngredientDefinition
    {
        [JsonProperty("ORID")]
        internal string ORID;
        [JsonProperty("Name")]
        internal string Name;
        [JsonProperty("Description")]
        internal string Description;
        [JsonProperty("CO")]
        internal string CalculationOption;
        [JsonProperty("RecipeCode")]
        internal string RecipeCode;
        [JsonProperty("RI")]
        internal string RecipeCodeIndex;
        [JsonProperty("Calculation")]
        internal string Calculation;
        [JsonProperty("Remarks")]
        internal string Remarks;
        internal IngredientDefinition()
        {

        }
        /// <summary>
        /// Sets every field except Calculation, which stays null. Parameter order differs from
        /// field order: CalculationOption comes before RecipeCode.
        /// </summary>
        internal IngredientDefinition(
            string ORID,
            string Name,
            string Description,
            string CalculationOption,
            string RecipeCode,
            string RecipeCodeIndex,
            string Remarks)
        {
            this.ORID = ORID;
            this.Name = Name;
            this.Description = Description;
            this.RecipeCode = RecipeCode;
            this.CalculationOption = CalculationOption;
            this.Remarks = Remarks;
            this.RecipeCodeIndex = RecipeCodeIndex;
        }
    }
    internal class RecipeDefinition
    {
        [JsonProperty("ORID")]
        internal string ORID;
        [JsonProperty("Name")]
        internal string Name;
        [JsonProperty("Description")]
        internal string Description;
        [JsonProperty("RecipeCode")]
        internal string RecipeCode;
        [JsonProperty("ParamMatchingValue")]
        internal string ParamMatchingValue;
        [JsonProperty("Remarks")]
        internal string Remarks;
        /// <summary>
        /// Holds RecipeIngredientEdge items, not the RecipeIngredient class below.
        /// </summary>
        [JsonProperty("Ingredients")]
        internal List<RecipeIngredientEdge> Ingredients;

        /// <summary>
        /// Ingredients starts as an empty list rather than null.
        /// </summary>
        internal RecipeDefinition()
        {
            Ingredients = new List<RecipeIngredientEdge>();
        }
    }
    internal class RecipeIngredient
    {
        [JsonProperty("CO")]
        internal string CalculationOption;
        [JsonProperty("IngredientCode")]
        internal string IngredientCode;
        [JsonProperty("RI")]
        internal string RecipeCodeIndex;
        [JsonProperty("Sequence")]
        internal int Sequence;
        [JsonProperty("Discipline")]
        internal string Discipline;

        public RecipeIngredient()
        {

        }
    }
    internal class CalculationParameter
    {
        [JsonProperty("ParamInFormula")]
        internal string ParamInFormula;
        [JsonProperty("AssociatedParam")]
        internal string AssociatedParam;
        public CalculationParameter()
        {

        }
        /// <summary>
        /// With no edge, ParamInFormula becomes the literal text null rather than a null reference;
        /// AssociatedParam always comes from the Parameter document's Name.
        /// </summary>
        public CalculationParameter(ODocument Parameter, ODocument Edge)
        {
            if (Edge == null) ParamInFormula = "null";
            else ParamInFormula = Edge[PropertyNames.VarInFor].ToString();
            AssociatedParam = Parameter[PropertyNames.Name].ToString();
        }
    }
    internal class CalculationParameterList
    {
        /// <summary>
        /// Serialised under the singular key CalculationParameter.
        /// </summary>
        [JsonProperty("CalculationParameter")]
        internal List<CalculationParameter>CalculationParameters { get; set; }

        internal CalculationParameterList()
        {
            CalculationParameters = new List<CalculationParameter>();
        }
    }
}
