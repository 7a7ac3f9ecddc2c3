using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Orient.Client;

using Autodesk.DesignScript.Runtime;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// This class defines a Recipe for calculating the value
    /// for a recipe group. For example, one recipe group could be
    /// designed for wall installation. Then, for installing a metal stud
    /// wall, you may define recipe values for Labour hour, Hand Tool Fee,
    /// Protective Clothing Fee and the Scaffolding half height (1200mm)
    /// Fee. Although the first two are identical regardless of the
    /// wall thickness, they are still usually placed together in one
    /// recipe group. The Protective Clothing Fee and the Scaffolding
    /// still need a calculation factor for multiplying the length
    /// of walls of different thickness. In DynamoBIMCookbook, there are
    /// two approaches for these two values. One approach is to use
    /// the recipe grouping. That is to define a new subgroup recipe
    /// for each wall type, and calculate these two fees with reference
    /// to Revit schedule parameters one by one. The other approach
    /// is to group the wall quantity by using recipe grouping and the
    /// calculation factor. That is, in the recipe grouping, the
    /// Protective Clothing Fee and the Scaffolding Fee will be defined
    /// by the Quantity of the 4 ingredients, and calculated by quantity
    /// multiplied by calculation factor. The selected calculaiton
    /// approach can be toggled through the 
    /// Recipe/Ingredient's "CalculationOption" property, e.g {% L.func.g0
    /// : Quantity.PC }, in which the CalculationOption is %
    /// ("per RecipeCode"), RecipeCode is L.func.g0 pulling from the group's
    /// code "L.func.g0" for calculation. PC is the unit for the factor
    /// so the system then will calculate by looking for the unit calculation
    /// factor of the same unit, and the Quantity is the subject of calculation.
    /// </summary>
    public class Recipe : baseItem
    {
        #region public properties
        /// <summary>
        /// the Recipe Code
        /// </summary>
        public string RecipeCode {
            get {
                return _vertex[PropertyNames.RecipeCode].ToString();
            }
        }
        /// <summary>
        /// the recipe matching value, which defines the
        /// output value of calculations
        /// </summary>
        public string MatchingValue {
            get {
                return _vertex[PropertyNames.RecipeMatchingValue].ToString();
            }
        }
        /// <summary>
        /// Comments of this recipe
        /// </summary>
        public string Remark
        {
            get
            {
                // A missing or null Remarks field reads as an empty string.
                if (_vertex.ContainsKey(PropertyNames.Remark) && _vertex[PropertyNames.Remark]!=null)
                return _vertex[PropertyNames.Remark].ToString();
                else return "";
            }
        }
        #endregion

        #region constructors
        [IsVisibleInDynamoLibrary(false)]
        internal Recipe(Book book, ODocument recipe):
            base(book, recipe) { }
        /// <summary>
        /// Create a recipe using the json string from Excel file
        /// </summary>
        /// <param name="Book">The cookbook database</param>
        /// <param name="JSON">The json string that is similar to this example:
        /// <code>
        /// {
        ///     "ORID":"",
        ///     "Name":"test",
        ///     "Input DateTime":"2019-06-13T00:00:00+10:00",
        ///     "Description":"",
        ///     "RecipeCode":"M.func.g1.aIa1",
        ///     "Param MatchingValue":"Steel Cavity Stud (450mm stud spacing)",
        ///     "Sequence":"1.7",
        ///     "Categories":"NS109CAU150;NS109CAU150_PF_PREBOW",
        ///     "Tags / Remarks":"",
        ///     "Ingredients":[
        ///         {
        ///             "Tags / Remarks":"",
        ///             "Colour Index":"30",
        ///             "Discipline":"ARC",
        ///             "Par Matching Value":"2",
        ///             "Quantity Unit":"c/-",
        ///             "Sequence":"A",
        ///             "Ingredient Code":"cav_stud"
        ///         }
        ///     ]
        /// }
        /// </code>
        /// </param>
        [MultiReturn("Recipe", "Error")]
        public static Dictionary<string, object> InDbByJSON(Book Book, string JSON)
        {
            if (Book == null)
            {
                return new Dictionary<string, object>
                { {"Recipe", null },
                {"Error", "Book is null" } };
            }
            else if (JSON == null)
            {
                return new Dictionary<string, object>
                { {"Recipe", null },
                {"Error", "JSON is null" } };
            }
            RecipeDefinition definition =
                JsonConvert.DeserializeObject<RecipeDefinition>(JSON);
            
            // The comparison is case-insensitive, so "new", "New" and "NEW" all create a fresh
            // vertex instead of looking one up.
            if (definition.ORID.ToUpper().Equals("NEW"))
            {
                try
                {
                    var newRecipe = new Recipe(Book, definition);
                    // Edge errors come back in the returned dictionary rather than as exceptions;
                    // they reach the Error output as exceptions do.
                    var edges = newRecipe.AddRecipeEdgesInDb(definition.Ingredients);
                    return new Dictionary<string, object>
                    { { "Recipe", newRecipe }, { "Error", EdgeErrors(edges) } };
                }
                catch (Exception e)
                {
                    return new Dictionary<string, object>
                    { { "Recipe", null }, { "Error", e.Message } };
                }
                
            }
            else
            {
                var Recipes = Book.Database.Select()
                    .From(VertexClassNames.Recipe)
                    .Where(new[] { "@rid" })
                    .Equals(definition.ORID).ToList();
                // An ORID that matches no recipe is handled like "NEW". The created vertex gets a
                // new rid, not the one given in the JSON.
                if (Recipes.Count == 0)
                {
                    try
                    {
                        var newRecipe = new Recipe(Book, definition);
                        var edges = newRecipe.AddRecipeEdgesInDb(definition.Ingredients);
                        return new Dictionary<string, object>
                    { { "Recipe", newRecipe }, { "Error", EdgeErrors(edges) } };
                    }
                    catch (Exception e)
                    {
                        return new Dictionary<string, object>
                        { { "Recipe", null }, { "Error", e.Message } };
                    }
                }
                // For an existing recipe, update its properties first, then reconcile its Needs
                // edges against the JSON ingredients.
                var recipe = new Recipe(Book, Recipes[0]);
                try
                {
                    recipe.UpdateInDb(definition);
                    var edges = recipe.AddRecipeEdgesInDb(definition.Ingredients);
                    // The returned recipe wraps the updated record.
                    recipe = new Recipe(Book, Book.Database.Select().From(VertexClassNames.Recipe)
                        .Where("@rid").Equals(recipe.ORID).ToList()[0]);
                    return new Dictionary<string, object>
                    { { "Recipe", recipe }, { "Error", EdgeErrors(edges) } };
                }
                catch (Exception e)
                {
                    return new Dictionary<string, object>
                    { { "Recipe", null }, { "Error", e.Message } };
                }
            }
        }

        /// <summary>
        /// The errors of AddRecipeEdgesInDb as one text, or null when there are none.
        /// </summary>
        static string EdgeErrors(Dictionary<string, object> Edges)
        {
            var errors = (List<string>)Edges["Errors"];
            return errors.Count == 0 ? null : string.Join("; ", errors);
        }

        internal Recipe(Book Book, RecipeDefinition Definition):
            base(Book)
        {
            _vertex = null;
            // Without an owning book no vertex is created, and _vertex stays null.
            if (Owner!=null)
            {
                _vertex = Owner.Database.Create
                    .Vertex(VertexClassNames.Recipe)
                    .Set(PropertyNames.Name, Definition.Name)
                    .Set(PropertyNames.Desc, Definition.Description)
                    .Set(PropertyNames.RecipeCode, Definition.RecipeCode)
                    .Set(PropertyNames.RecipeMatchingValue, Definition.ParamMatchingValue)
                    .Set(PropertyNames.Remark, Definition.Remarks)
                    .Run();
            }
        }
        #endregion

        #region static methods
        /// <summary>
        /// Look for Recipe by recipeId
        /// </summary>
        /// <param name="Book"></param>
        /// <param name="RecipeId"></param>
        /// <returns></returns>
        public static Recipe ByCode(Book Book, string RecipeId)
        {
            if (Book == null)
            {
                throw new InvalidOperationException("Book is null");
            }
            // Matches on ParamMatchingValue, not RecipeCode. When several recipes share the value,
            // only the first returned is used.
            var recipes = Book.Database.Select()
                .From(VertexClassNames.Recipe)
                .Where(PropertyNames.RecipeMatchingValue)
                .Equals(RecipeId).ToList();
            if (recipes.Count == 0)
            {
                return null;
            }
            else
            {
                Recipe recipe = new Recipe(Book, recipes[0]);
                return recipe;
            }
        }

        /// <summary>
        /// Build dictionary for all recipes from a book,
        /// sorted by MatchingValue (key).
        /// Since one recipe code can be used in
        /// multiple recipe groups, the Recipe returned
        /// may be not unique. 
        /// </summary>
        /// <param name="Book">The cookbook database</param>
        /// <returns></returns>
        public static Dictionary<string, List<Recipe>> ByBook(Book Book)
        {
            if (Book == null)
            {
                throw new InvalidOperationException("Book is null");
            }
            // Walks from the book down through groups and subgroups to recipes.
            string query = CRUD.Traverse(Book.RID,
                new List<string> { EdgeClassNames.HasRecipeGroup,
                EdgeClassNames.HasSubGroup,
                EdgeClassNames.HasRecipe}, true, false);
            // Recipes whose ParamMatchingValue is "None" are left out. The literal field name here
            // must match PropertyNames.RecipeMatchingValue.
            query = CRUD.Select(query, "@class=\""
                + VertexClassNames.Recipe + "\" and ParamMatchingValue <> \"None\"", true);
            var recipes = Book.Database.Query(query);
            var dic = new Dictionary<string, List<Recipe>>();
            foreach (var recipe in recipes)
            {
                var r = new Recipe(Book, recipe);
                if (r.MatchingValue != "None")
                {
                    // One matching value can map to several recipes, so values are lists in query
                    // order.
                    if (dic.ContainsKey(r.MatchingValue))
                        dic[r.MatchingValue].Add(r);
                    else
                        dic.Add(r.MatchingValue, new List<Recipe> { r });
                }
            }
            return dic;
        }

        /// <summary>
        /// Build <see cref="List{T}"/> for all <see cref="Recipe"/>
        /// within this <see cref="RecipeGroup"/> 
        /// </summary>
        /// <param name="RecipeGroup">The <see cref="RecipeGroup"/> that containing Recipes</param>
        /// <returns></returns>
        public static List<Recipe> ByRecipeGroup(RecipeGroup RecipeGroup)
        {
            // A null group gives null, not an empty list.
            if (RecipeGroup != null)
            {
                var outputRecipes = new List<Recipe>();
                string query = CRUD.Traverse(RecipeGroup.RID,
                    new List<string> { EdgeClassNames.HasRecipe }, true, false);
                var recipes = RecipeGroup.Owner.Database.Query(query);
                foreach (var recipe in recipes)
                {
                    // The traverse yields the group itself first.
                    if (recipe.OClassName == VertexClassNames.Recipe)
                        outputRecipes.Add(new Recipe(RecipeGroup.Owner, recipe));
                }
                return outputRecipes;
            }
            else return null;
        }
        #endregion
        #region instance methods
        /// <summary>
        /// Reconciles this recipe's Needs edges with EdgeDefinitions. The key is
        /// "CalculationOption.RecipeCode.RecipeCodeIndex". Matched entries are updated, unlisted
        /// ones are unlinked, and new ones are linked. The RIDs touched and any errors are returned
        /// instead of thrown.
        /// </summary>
        internal Dictionary<string, object> AddRecipeEdgesInDb(
            List<RecipeIngredientEdge> EdgeDefinitions)
        {
            var edges = new List<string>();
            var errors = new List<string>();
            if (Owner == null)
            {
                errors.Add("Book is null");
            }
            else if (EdgeDefinitions == null)
            {
                errors.Add("JSON is null");
            }
            else
            {
                // EXPAND(in) over Needs edges leaving this recipe yields the linked ingredient
                // vertices. Their fields build the key below.
                var currentEdges = Owner.Database.Select("EXPAND(in)").From(EdgeClassNames.Needs)
                        .Where("out").Equals(ORID).ToList();
                var currentEdgesByRecipeCode = new Dictionary<string, ODocument>();
                foreach (var edge in currentEdges)
                {
                    // Example: option "%", code "L.func.g0" and index "1" give "%.L.func.g0.1".
                    // All three fields must exist on the ingredient.
                    string fullCode = edge[PropertyNames.CalculationOption].ToString()
                        + "." + edge[PropertyNames.RecipeCode].ToString()
                        + "." + edge[PropertyNames.RecipeCodeIndex].ToString();
                    // Add throws if two linked ingredients produce the same full code.
                    currentEdgesByRecipeCode.Add(fullCode, edge);
                }
                Dictionary<string, RecipeIngredientEdge> updatedEdges = new Dictionary<string, RecipeIngredientEdge>();
                // ToDictionary throws ArgumentException on a duplicate FullCode among the
                // definitions.
                updatedEdges = EdgeDefinitions.ToDictionary(x => x.FullCode, x => x);
                foreach (var keyValPair in currentEdgesByRecipeCode)
                {
                    if (updatedEdges.ContainsKey(keyValPair.Key))
                    {
                        // Sequence and Discipline are written to the Needs edge from this recipe to
                        // the matched ingredient.
                        Owner.Database.Update(Owner.Database.Select().From(EdgeClassNames.Needs)
                            .Where("out").Equals(ORID).And("in").Equals(keyValPair.Value.ORID).ToList()[0].ORID)
                            .Set(PropertyNames.Sequence,
                        updatedEdges[keyValPair.Key].Sequence)
                            .Set(PropertyNames.Discipline,
                        updatedEdges[keyValPair.Key].Discipline)
                            .Run();
                        edges.Add(keyValPair.Value.ORID.RID);
                    }
                    else
                    {
                        // The ingredient is no longer listed, so the Needs edge from this recipe
                        // to it is removed. Its RID is still reported in "Needs".
                        Owner.Database.Delete.Edge(EdgeClassNames.Needs)
                            .From(ORID).To(keyValPair.Value.ORID).Run();
                        edges.Add(keyValPair.Value.ORID.RID);
                    }
                }
                foreach (KeyValuePair<string, RecipeIngredientEdge> keyValPair in updatedEdges)
                {
                    if (!currentEdgesByRecipeCode.ContainsKey(keyValPair.Key)) {
                        // The ingredient is found by all three key parts, and the first match is
                        // used.
                        var ingredients = Owner.Database.Select()
                            .From(VertexClassNames.Ingredient)
                            .Where(PropertyNames.CalculationOption)
                            .Equals(keyValPair.Value.CalculationOption)
                            .And(PropertyNames.RecipeCode)
                            .Equals(keyValPair.Value.IngredientCode)
                            .And(PropertyNames.RecipeCodeIndex)
                            .Equals(keyValPair.Value.RecipeCodeIndex).ToList();
                        if (ingredients.Count == 0)
                        {
                            errors.Add(string.Format("Cannot find Ingredient {0}",
                            keyValPair.Key));
                            // A missing ingredient is recorded, and the remaining definitions are
                            // still processed.
                            continue;
                        }
                        try
                        {
                            var edge = Owner.Database.Create.Edge(EdgeClassNames.Needs)
                                .From(ORID).To(ingredients[0].ORID)
                                .Set(PropertyNames.Sequence,
                                keyValPair.Value.Sequence)
                                .Set(PropertyNames.Discipline,
                                keyValPair.Value.Discipline)
                                .Run();
                            edges.Add(edge.ORID.RID);
                        }
                        catch (Exception e) {
                            // A failed edge creation is recorded, and processing continues with
                            // the next definition.
                            errors.Add(e.Message);
                        }
                    }
                }
            }
            var results = new Dictionary<string, object> {
                { "Needs", edges}, { "Errors", errors } };
            return results;
        }
        internal void UpdateInDb(RecipeDefinition Definition)
        {
            // Every field is overwritten with whatever the definition holds, including values left
            // empty in the JSON.
            Owner.Database.Update(ORID).Set(PropertyNames.Name, Definition.Name)
                    .Set(PropertyNames.Desc, Definition.Description)
                    .Set(PropertyNames.RecipeCode,
                    Definition.RecipeCode)
                    .Set(PropertyNames.RecipeMatchingValue,
                    Definition.ParamMatchingValue)
                    .Set(PropertyNames.Remark, Definition.Remarks).Run();
        }
        #endregion
    }

    /// <summary>
    /// Maps the JSON keys shown in RevitParameter.ByJSON's example onto fields.
    /// </summary>
    internal class RevitParameterDefinition
    {
        [JsonProperty("ORID")]
        internal string ORID;
        [JsonProperty("Param Name dB")]
        internal string ParamName;
        [JsonProperty("Param Description")]
        internal string ParamDescription;
        [JsonProperty("Param Units")]
        internal string Units;
        [JsonProperty("Param Shared Guid")]
        internal string Shared_Guid;
        [JsonProperty("Param Name in Revit")]
        internal string Name;
    }
}
