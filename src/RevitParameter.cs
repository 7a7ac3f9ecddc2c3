using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client;
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// This class describes a Revit parameter to be used in the recipe
    /// </summary>
    public class RevitParameter : baseItem
    {
        #region Properties
        /// <summary>
        /// The revit parameter's Unique Guid that you 
        /// can found in Revit's shared parameter file.
        /// </summary>
        public string SharedGuid
        {
            // Read from the vertex handed to the base class, which is the RevitSharedParameters
            // record, not the Parameters record.
            get
            {
                return _vertex[PropertyNames.SharedGuid].ToString();
            }
        }
        /// <summary>
        /// The name of revit parameter you set inside this book.
        /// </summary>
        public string NameInDb {
            get
            {
                // Read from the Parameters record passed as ParameterInfo. This is the book's own
                // name, which can differ from NameInRevit.
                return _parameterInfo[PropertyNames.Name].ToString();
            }
        }
        /// <summary>
        /// The name of revit parameter. There might
        /// be differences between naming in Book
        /// and in Revit, and in such a situation
        /// you should use Revit's terms,
        /// and put this book's naming in description.
        /// </summary>
        public string NameInRevit
        {
            get
            {
                // This is the base Name, taken from the RevitSharedParameters record.
                return Name;
            }
        }
        /// <summary>
        /// The description you'd set for the revit parameter
        /// </summary>
        public string Description
        {
            get
            {
                return _parameterInfo[PropertyNames.Desc].ToString();
            }
        }
        /// <summary>
        /// The unit of this shared parameter. If it's text
        /// then left it empty
        /// </summary>
        public string Units
        {
            get
            {
                // The Units field is optional. When it is absent the result is an empty string,
                // the convention for text parameters.
                if (_parameterInfo.HasField(PropertyNames.Units))
                    return _parameterInfo[PropertyNames.Units].ToString();
                else return "";
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// ParameterInfo is a Parameters vertex. CADParameterInfo is the RevitSharedParameters
        /// vertex paired with it, and it becomes _vertex through the base constructor.
        /// </summary>
        internal RevitParameter(Book Book, ODocument ParameterInfo,
            ODocument CADParameterInfo) : base(Book, CADParameterInfo)
        {
            _parameterInfo = ParameterInfo;
        }
        /// <summary>
        /// the constructor to retrieve <see cref="RevitParameter"/>
        /// by inputting a json string
        /// </summary>
        /// <param name="Book">The book or database that contains the parameter</param>
        /// <param name="JSON">The json format similar to this
        /// <code>
        /// {
        ///     "ORID":"NEW",
        ///     "Param Name dB":"RevitParamFamily",
        ///     "Param Description":"Family Type of an object",
        ///     "Param Units":"",
        ///     "Param Shared Guid":"102c2627-8910-401b-958a-98f61cbc6e6d",
        ///     "Param Name in Revit":"Family and Type"
        /// }
        /// </code>
        /// where "ORID" is the RevitSharedParameters record to update, or "NEW" to create one,
        /// the "Param Name dB" is the parameter's name
        /// inside the database, "Param Description" is the description
        /// of the parameter in the database, "Param Units" is the unit of
        /// the parameter that can be empty for text parameter, 
        /// "Param Shared Guid" is the guid of a parameter which you can
        /// found in Revit shared parameter file, and "Param Name in Revit"
        /// is the name of parameter in Revit.
        /// </param>
        [MultiReturn("Parameter", "Error")]
        public static Dictionary<string, object> ByJSON(Book Book, string JSON)
        {
            string err = null;
            if (Book == null || Book.Database == null)
            {
                err = "Book is null";
            }
            else if (JSON == null)
            {
                err = "JSON is null";
            }
            else
            {
                try
                {
                    RevitParameterDefinition definition = JsonConvert.DeserializeObject<RevitParameterDefinition>(JSON);
                    // A known ORID names the RevitSharedParameters record; "NEW" or an unknown one
                    // creates the pair.
                    List<ODocument> revitParams = Book.Database.Select().From(VertexClassNames.RevitParams)
                        .Where("@rid").Equals(definition.ORID).ToList();
                    ORID parameterORID, revitParamORID;
                    if (revitParams.Count == 0)
                    {
                        parameterORID = Book.Database.Create.Vertex(VertexClassNames.Parameters)
                            .Set(PropertyNames.Name, definition.ParamName)
                            .Set(PropertyNames.Desc, definition.ParamDescription)
                            .Set(PropertyNames.Units, definition.Units).Run().ORID;
                        revitParamORID = Book.Database.Create.Vertex(VertexClassNames.RevitParams)
                            .Set(PropertyNames.Name, definition.Name)
                            .Set(PropertyNames.SharedGuid, definition.Shared_Guid).Run().ORID;
                        Book.Database.Create.Edge(EdgeClassNames.UsesCADParameter).From(parameterORID).To(revitParamORID).Run();
                    }
                    else
                    {
                        revitParamORID = revitParams[0].ORID;
                        parameterORID = Book.Database.Select("EXPAND(out)").From(EdgeClassNames.UsesCADParameter)
                            .Where("in").Equals(revitParamORID).ToList()[0].ORID;
                        Book.Database.Update(parameterORID)
                            .Set(PropertyNames.Name, definition.ParamName)
                            .Set(PropertyNames.Desc, definition.ParamDescription)
                            .Set(PropertyNames.Units, definition.Units).Run();
                        Book.Database.Update(revitParamORID)
                            .Set(PropertyNames.Name, definition.Name)
                            .Set(PropertyNames.SharedGuid, definition.Shared_Guid).Run();
                    }
                    var parameter = new RevitParameter(Book,
                        Book.Database.Select().From(VertexClassNames.Parameters).Where("@rid").Equals(parameterORID).ToList()[0],
                        Book.Database.Select().From(VertexClassNames.RevitParams).Where("@rid").Equals(revitParamORID).ToList()[0]);
                    return new Dictionary<string, object> { { "Parameter", parameter }, { "Error", null } };
                }
                catch (Exception e)
                {
                    err = e.Message;
                }
            }
            return new Dictionary<string, object> { { "Parameter", null }, { "Error", err } };
        }

        #endregion

        #region public methods

        /// <summary>
        /// Look for all the <see cref="RevitParameter"/>
        /// for the recipe and pairing with the <see cref="RevitCADParameter"/>
        /// </summary>
        /// <param name="Recipe"></param>
        /// <returns></returns>
        public static Dictionary<string, RevitParameter> SharedIdByRecipe(Recipe Recipe)
        {
            if (Recipe == null)
            {
                throw new InvalidOperationException("Recipe is null");
            }
            // traverse out() yields the recipe and every record reachable by outgoing edges, in
            // traversal order. The pairing below relies on a Parameters record being immediately
            // followed by its RevitSharedParameters record.
            string query = "traverse out() from " + Recipe.RID;
            var revitParams = Recipe.Database.Query(query);
            // An empty traversal returns null rather than an empty dictionary, so callers must
            // handle null.
            if (revitParams.Count == 0)
                return null;
            else
            {
                var output = new Dictionary<string, RevitParameter>();
                // The book's recipe parameter is always seeded first, so it wins any later clash
                // on the same guid.
                output.Add(Recipe.Owner.RecipeParameter.SharedGuid,
                    Recipe.Owner.RecipeParameter);
                int i = 0;
                // The loop stops one short of the end because a match reads the next element. With
                // 5 records, index 3 is the last candidate and pairs with index 4.
                while (i < revitParams.Count - 1)
                {
                    if (revitParams[i].OClassName == VertexClassNames.Parameters)
                    {
                        // Step onto the partner record. The i++ at the bottom then moves past the
                        // whole pair.
                        i++;
                        if (i < revitParams.Count)
                        {
                            if (revitParams[i].OClassName.ToString() == VertexClassNames.RevitParams)
                            {
                                var item = new RevitParameter(Recipe.Owner,
                                        revitParams[i - 1], revitParams[i]);
                                // Keyed by guid, the first occurrence wins and later duplicates
                                // are dropped.
                                if (!output.ContainsKey(item.SharedGuid))
                                    output.Add(item.SharedGuid, item);
                            }
                        }
                    }
                    i++;
                }
                // Second pass: start from the recipe, walk HasRecipe and HasSubGroup edges, keep
                // recipe groups, then follow collation and recipe-parameter edges on to the
                // Revit parameters. This picks up parameters defined at group level.
                query = CRUD.Traverse(Recipe.RID,
                    new List<string> { EdgeClassNames.HasRecipe,
                    EdgeClassNames.HasSubGroup }, false, false);
                query = CRUD.Select(query, "@class = \"" + VertexClassNames.RecipeGroup + "\"", true);
                query = CRUD.Traverse(query,
                    new List<string> { EdgeClassNames.CollatedDefined,
                        EdgeClassNames.CollatedOn, EdgeClassNames.RecipeParameter, EdgeClassNames.UsesCADParameter}, true, true);
                revitParams = Recipe.Database.Query(query);
                // If there are no group-level results, the first-pass output is returned
                // unchanged.
                if (revitParams.Count == 0)
                    return output;
                i = 0;
                // This uses the same pairing rule as the first pass, and entries already found
                // keep priority.
                while (i < revitParams.Count - 1)
                {
                    if (revitParams[i].OClassName == VertexClassNames.Parameters)
                    {
                        i++;
                        if (i < revitParams.Count)
                        {
                            if (revitParams[i].OClassName.ToString() == VertexClassNames.RevitParams)
                            {
                                var item = new RevitParameter(Recipe.Owner,
                                        revitParams[i - 1], revitParams[i]);
                                if (!output.ContainsKey(item.SharedGuid))
                                    output.Add(item.SharedGuid, item);
                            }
                        }
                    }
                    i++;
                }
                return output;
            }
        }

        /// <summary>
        /// Look for all the <see cref="RevitParameter"/>
        /// for the recipe and pairing with the <see cref="RevitCADParameter"/>
        /// </summary>
        /// <param name="Recipe"></param>
        /// <returns></returns>
        public static Dictionary<string, RevitParameter> NamesByRecipe(Recipe Recipe)
        {
            if (Recipe == null)
            {
                throw new InvalidOperationException("Recipe is null");
            }
            string query = "traverse out() from " + Recipe.RID;
            var revitParams = Recipe.Database.Query(query);
            if (revitParams.Count == 0)
                return null;
            else
            {
                var output = new Dictionary<string, RevitParameter>();
                // Same as SharedIdByRecipe but keyed by NameInRevit. Two parameters with the same
                // Revit name keep only the first one found.
                output.Add(Recipe.Owner.RecipeParameter.NameInRevit,
                    Recipe.Owner.RecipeParameter);
                int i = 0;
                while (i < revitParams.Count - 1)
                {
                    if (revitParams[i].OClassName == VertexClassNames.Parameters)
                    {
                        i++;
                        if (i < revitParams.Count)
                        {
                            if (revitParams[i].OClassName.ToString() == VertexClassNames.RevitParams)
                            {
                                var item = new RevitParameter(Recipe.Owner,
                                        revitParams[i - 1], revitParams[i]);
                                if (!output.ContainsKey(item.NameInRevit))
                                    output.Add(item.NameInRevit, item);
                            }
                        }
                    }
                    i++;
                }
                query = CRUD.Traverse(Recipe.RID,
                    new List<string> { EdgeClassNames.HasRecipe,
                    EdgeClassNames.HasSubGroup }, false, false);
                query = CRUD.Select(query, "@class = \"" + VertexClassNames.RecipeGroup + "\"", true);
                query = CRUD.Traverse(query,
                    new List<string> { EdgeClassNames.CollatedDefined,
                        EdgeClassNames.CollatedOn, EdgeClassNames.RecipeParameter, EdgeClassNames.UsesCADParameter}, true, true);
                revitParams = Recipe.Database.Query(query);
                if (revitParams.Count == 0)
                    return output;
                i = 0;
                while (i < revitParams.Count - 1)
                {
                    if (revitParams[i].OClassName == VertexClassNames.Parameters)
                    {
                        i++;
                        if (i < revitParams.Count)
                        {
                            if (revitParams[i].OClassName.ToString() == VertexClassNames.RevitParams)
                            {
                                var item = new RevitParameter(Recipe.Owner,
                                        revitParams[i - 1], revitParams[i]);
                                if (!output.ContainsKey(item.NameInRevit))
                                    output.Add(item.NameInRevit, item);
                            }
                        }
                    }
                    i++;
                }
                return output;
            }
        }

        /// <summary>
        /// Look for all the <see cref="RevitParameter"/>
        /// for the recipe and pairing with the <see cref="RevitCADParameter"/>
        /// based on the sequence of recipes (the first in list has highest
        /// priority) to make sure that <see cref="RevitParameter"/>
        /// are defined by recipe matching value (which is used for gathering
        /// model info of a a category)
        /// </summary>
        /// <param name="Recipes">Recipe items in sequence. The left-most
        /// will has higher priority</param>
        /// <returns></returns>
        public static Dictionary<string, Dictionary<string, RevitParameter>>
            ByRecipes(List<Recipe> Recipes)
        {
            // Recipes is processed in order, so for a given MatchingValue the earliest recipe's
            // parameter wins a name clash.
            var dic = new Dictionary<string, Dictionary<string, RevitParameter>>();
            foreach (var r in Recipes)
            {
                var revitParams = NamesByRecipe(r);
                if (dic.ContainsKey(r.MatchingValue))
                {
                    // This recipe shares a MatchingValue with an earlier one: only names not yet
                    // present are merged in.
                    foreach (var p in revitParams)
                    {
                        if (!dic[r.MatchingValue].ContainsKey(p.Key))
                            dic[r.MatchingValue].Add(p.Key, p.Value);
                    }
                }
                else
                {
                    // For the first recipe with this MatchingValue, its dictionary is stored
                    // directly and later recipes merge into it.
                    dic.Add(r.MatchingValue, revitParams);
                }
            }
            return dic;
        }
        #endregion

        #region private members
        private ODocument _parameterInfo;
        #endregion
    }
}
