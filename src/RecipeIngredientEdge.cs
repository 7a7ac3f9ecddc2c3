/*
 * Holds one ingredient's link to a recipe as a flat record, filled from the ingredient vertex and
 * its edge, with JSON property names for serialization.
 */
using System;

using Autodesk.DesignScript.Runtime;
using Orient.Client;
using Newtonsoft.Json;

namespace DynamoBIMCookbook
{   
    /// <summary>
    /// Object representing a Recipe Ingredient Edge
    /// <para>This is an internal Class</para>
    /// </summary>
    internal class RecipeIngredientEdge
    {
        [JsonProperty("CO")]
        internal string CalculationOption;
        [JsonProperty("Ingredient")]
        internal string IngredientCode;
        [JsonProperty("RI")]
        internal string RecipeCodeIndex;
        [JsonProperty("Sequence")]
        internal float Sequence;
        [JsonProperty("Discipline")]
        internal string Discipline;

        /// <summary>
        /// Joins three fields with dots, for example options X, I1 and 2 give X.I1.2.
        /// </summary>
        internal string FullCode
        {
            get => CalculationOption + "." + IngredientCode + "." + RecipeCodeIndex;
        }

        internal RecipeIngredientEdge()
        { 
        }

        internal RecipeIngredientEdge(ODocument Ingredient, ODocument Edge)
        {
            CalculationOption = Ingredient[PropertyNames.CalculationOption].ToString();
            IngredientCode = Ingredient[PropertyNames.RecipeCode].ToString();
            RecipeCodeIndex = Ingredient[PropertyNames.RecipeCodeIndex].ToString();
            try
            {
                // The sequence must be integer text; a value such as 12.5, or any failure reading
                // it, falls back to 99.
                Sequence = int.Parse(Edge[PropertyNames.Sequence].ToString());
            }
            catch
            {
                Sequence = 99;
            }
            // Unlike Sequence, no fallback here, so an error reading Discipline propagates.
            Discipline = Edge[PropertyNames.Discipline].ToString();
        }
    }
}
