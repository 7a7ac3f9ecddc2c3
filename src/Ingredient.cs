/*
 * Wraps an Ingredient vertex together with the collation formula and Calculation used when it is
 * processed. InDbByJSON creates or updates the vertex from JSON, then links it to the Calc vertex
 * named in the definition through AddCalculationEdges. The loading constructor reads the group
 * formula from a CollationFormula edge. ByRecipe gathers the ingredients reached through Needs
 * edges from a recipe. The Calculation object is not loaded here and is supplied through
 * SetCalculation before ProcessedIngredient reads it.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;


namespace DynamoBIMCookbook
{
    public class Ingredient : baseItem
    {
        /// <summary>
        /// Null until SetCalculation is called; nothing else in this class assigns it.
        /// </summary>
        Calculation _calculation;
        /// <summary>
        /// The collation formula text that ProcessedIngredient switches on to combine values, such
        /// as sum() or avg(); empty when no CollationFormula edge exists.
        /// </summary>
        string _groupFormula;
        public string RecipeCode
        {
            get
            {
                return _vertex[PropertyNames.RecipeCode].ToString();
            }
        }
        public string Remark
        {
            get
            {
                // A null Remark property reads as an empty string.
                if (_vertex[PropertyNames.Remark] == null) return "";
                return _vertex[PropertyNames.Remark].ToString();
            }
        }

        public string GroupFormula { get => _groupFormula; }

        public Calculation Calculation { get => _calculation; }

        internal string CalculationOption
        {
            get => _vertex[PropertyNames.CalculationOption].ToString();
        }
        internal string RecipeCodeIndex
        {
            get => _vertex[PropertyNames.RecipeCodeIndex].ToString();
        }
        /// <summary>
        /// Creates a new Ingredient vertex from the definition. The Calculation name is not stored
        /// as a property but linked later by an edge; _vertex stays null when Owner is null.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal Ingredient(Book Book,IngredientDefinition Definition):base(Book)
        {
            _vertex = null;
            if (Owner != null)
            {
                _vertex = Owner.Database.Create.Vertex(VertexClassNames.Ingredient)
                    .Set(PropertyNames.Name, Definition.Name)
                    .Set(PropertyNames.Desc, Definition.Description)
                    .Set(PropertyNames.RecipeCode, Definition.RecipeCode)
                    .Set(PropertyNames.CalculationOption,Definition.CalculationOption)
                    .Set(PropertyNames.RecipeCodeIndex,Definition.RecipeCodeIndex)
                    .Set(PropertyNames.Remark, Definition.Remarks).Run();
            }
        }
        /// <summary>
        /// Sets _vertex itself after base(Book), then takes the Form of the first vertex found
        /// through CollationFormula; any further formulas are ignored.
        /// </summary>
        internal Ingredient(Book Book, ODocument Vertex):base(Book)
        {
            _vertex = Vertex;
            string sql = CRUD.SelectVerticesOnIn(EdgeClassNames.CollationFormula, Vertex.ORID);
            List<ODocument> Collation = Book.Database.Query(sql);
            if (Collation.Count > 0 )
            {
                _groupFormula = Collation[0][PropertyNames.Form].ToString();
            }
            else
                _groupFormula = "";
        }


        #region Constructors
        /// <summary>
        /// Creates an Ingredient Object
        /// </summary>
        /// <param name="Book">The Book containing this ingredient</param>
        /// <param name="JSON">The ingredient definition in JSON</param>
        /// <returns name="Ingredient">The ingredient object</returns>
        [MultiReturn(new[] { "Ingredient", "Errors" })]
        public static Dictionary<string, object> InDbByJSON(Book Book, string JSON)
        {
            List<string> errors = new List<string>();
            List<ODocument> result = null;
            Ingredient iIngredient = null;

            // Only a null JSON string is rejected here; an empty or blank string goes on to the
            // deserializer.
            if (Book == null) errors.Add("Book is null");
            else
            if (JSON == null) errors.Add("JSON empty");
            else
            {
                // An ORID of NEW in any case creates a new vertex; any other value must be the
                // @rid of an existing Ingredient vertex.
                IngredientDefinition definition = JsonConvert.DeserializeObject<IngredientDefinition>(JSON);
                bool recreate = false;
                bool recalculate = false;
                //Do we need to recreate the ingredient

                if (definition.ORID.ToUpper().Equals("NEW"))
                {
                    recreate = true;
                }
                else
                {
                    result = Book.Database.
                    Select().
                    From(VertexClassNames.Ingredient).
                    Where("@rid").
                    Equals(definition.ORID).ToList();

                    if (result.Count == 0)
                    {
                        errors.Add($"Missing ingredient in database. {definition.ORID} should be available!, recreated");
                        // As with headers, a missing vertex is recreated and the error is still
                        // returned.
                        recreate = true;
                    }
                }
                // create or update
                if (recreate)
                {
                    try
                    {
                        iIngredient = new Ingredient(Book, definition);
                    }
                    catch (Exception exception)
                    {
                        iIngredient = null;
                        errors.Add(exception.Message);
                    }
                    // A new vertex has no calculation edge yet.
                    recalculate = true;
                }
                else
                {
                    iIngredient = new Ingredient(Book, result[0]);
                    try
                    {
                        iIngredient.Update(definition);
                        // Reads the Calc vertices this ingredient already points to. None means
                        // the named calculation gets linked. One with a different name is unlinked
                        // and replaced, while one with the same name is kept. With two or more,
                        // nothing changes.
                        result = Book.Database.Select("EXPAND(in)").From(EdgeClassNames.CalculatedBy).Where("out").Equals(iIngredient.ORID).ToList();
                        if (result.Count == 0)
                            recalculate = true;
                        if (result.Count == 1)
                        {
                            if (!result[0][PropertyNames.Name].ToString().Equals(definition.Calculation))
                            {
                                recalculate = true;
                                Book.Database.Delete.Edge(EdgeClassNames.CalculatedBy).From(iIngredient.ORID).To(result[0].ORID).Run();
                            }   
                        }
                    }
                    catch (Exception exception)
                    {
                        errors.Add(exception.Message);
                    }
                }

                // Skipped when the ingredient could not be created; AddCalculationEdges reports
                // its problems in an Error entry rather than throwing.
                if (iIngredient != null && recalculate)
                {
                    Dictionary<string, object> sResult = iIngredient.AddCalculationEdges(definition.Calculation);
                    if (sResult["Error"] != null)
                        errors.Add((string)sResult["Error"]);
                }
            }

            return new Dictionary<string, object>
            {
                ["Ingredient"] = iIngredient,
                ["Errors"] = errors
            };
        }
        #endregion
        #region Static
        /// <summary>
        /// Returns null for a null recipe. The traversal can return vertices of other classes, so
        /// only Ingredient vertices are kept, each loaded with its group formula.
        /// </summary>
        public static List<Ingredient> ByRecipe(Recipe Recipe)
        {
            if (Recipe != null)
            {
                List<Ingredient> iResult = new List<Ingredient>();
                string traverse = CRUD.Traverse(Recipe.RID, new List<string>() { EdgeClassNames.Needs },true,false);
                List<ODocument> result = Recipe.Owner.Database.Query(traverse);
                foreach (ODocument element in result)
                {
                    if (element.OClassName == VertexClassNames.Ingredient)
                    {
                        iResult.Add(new Ingredient(Recipe.Owner, element));
                    }
                }
                return iResult;
            }
            else return null;
        }
        /// <summary>
        /// Looks up the Calc vertex by Name; none or several give an Error, and exactly one gets
        /// linked. A single existing CalculatedBy edge between the two is returned instead of
        /// creating another. The Edge entry holds the edge RID.
        /// </summary>
        [MultiReturn(new[] { "Edge", "Error" })]
        internal Dictionary<string, object> AddCalculationEdges(string Calculation)
        {
            if (Calculation != null)
            {
                List<ODocument> result = Owner.Database.Select().From(VertexClassNames.Calc).Where(PropertyNames.Name).Equals(Calculation).ToList();
                if (result.Count == 0) return new Dictionary<string, object> { ["Edge"] = null, ["Error"] = $"Calculation with nme {Calculation} not found" };
                else
                if (result.Count == 1)
                {
                    // check if there is not already a link (the link already exists. check if the link is truely unique!)
                    List<ODocument> qresult = Owner.Database.Select().From(EdgeClassNames.CalculatedBy)
                        .Where("in").Equals(result[0].ORID).And("out").
                        Equals(ORID).ToList();
                    if (qresult.Count == 1)
                    { 
                        return new Dictionary<string, object> { ["Edge"] = qresult[0].ORID.RID, ["Error"] = null };
                    }
                    else
                    {
                        try
                        {
                            OEdge edge = Owner.Database.Create.Edge(EdgeClassNames.CalculatedBy).From(ORID).To(result[0].ORID).Run();
                            return new Dictionary<string, object> { ["Edge"] = edge.ORID.RID, ["Error"] = null };
                        }
                        catch (Exception exception)
                        {
                            return new Dictionary<string, object> { ["Edge"] = null, ["Error"] = exception.Message };
                        }
                    }

                }
                else
                    return new Dictionary<string, object> { ["Edge"] = null, ["Error"] = $"Calculation {Calculation} not unique by name" };


            }
            else
                return new Dictionary<string, object> { ["Edge"] = null, ["Error"] = "Calculation empty" };
        }
        #endregion

        #region internal
        /// <summary>
        /// Update the ingredient using the pdefinition
        /// </summary>
        /// <param name="Definition">An Ingredientdefinition</param>
        internal void Update(IngredientDefinition Definition)
        {
            // Writes the six definition properties to the database; the calculation link and
            // _vertex are left as they are.
            Owner.Database.Update(ORID).
                Set(PropertyNames.Name, Definition.Name).
                Set(PropertyNames.Desc, Definition.Description).
                Set(PropertyNames.RecipeCode,Definition.RecipeCode).
                Set(PropertyNames.Remark, Definition.Remarks).
                Set(PropertyNames.RecipeCodeIndex,Definition.RecipeCodeIndex).
                Set(PropertyNames.CalculationOption,Definition.CalculationOption).
                Run();
        }

        /// <summary>
        /// The only setter of _calculation; ProcessedIngredient.StoreInDb reads its Units.
        /// </summary>
        internal void SetCalculation(Calculation Calculation)
        {
           _calculation = Calculation;
        }
        #endregion
    }
}
