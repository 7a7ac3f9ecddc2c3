/*
 * Loads recipe groups and their collate definitions from the graph database and builds RecipeGroup
 * objects from the records found. The constructor runs several queries per group to fill the
 * collate dictionary, so each group built by ByBook, ByParent, ByRecipe or ByRecipeAndName costs
 * further round trips. ByBook and ByParent traverse group and sub-group edges breadth-first, then
 * link each parent to its child from the edge records. Name values are passed through EscapeSql
 * before being placed inside double-quoted query text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Runtime;
using Orient.Client;

namespace DynamoBIMCookbook
{
    
    /// <summary>
    /// Recipe Group is group within the Dynamo environment
    /// </summary>
    public class RecipeGroup : baseItem
    {
        /// <summary>
        /// Collate definitions keyed by their index, filled in the constructor; the CollateGroup
        /// property exposes the same dictionary object, not a copy.
        /// </summary>
        internal Dictionary<int, CollateDefinition> _collate;
        internal Dictionary<int, CollateDefinition> CollateGroup
        {
            get => _collate;
        }


        [IsVisibleInDynamoLibrary(false)]
        internal RecipeGroup(Book owner, ODocument rawGroup) : base(owner, rawGroup)
    {
            _collate = new Dictionary<int, CollateDefinition>();
            // Reads the vertices at the in end of CollatedDefined edges whose out end is this
            // group; each one is a collator.
            List<ODocument> results = owner.Database.Select("EXPAND(in)").From(EdgeClassNames.CollatedDefined).Where("out").Equals(rawGroup.ORID).ToList();

            for (int i = 0; i < results.Count; i++)
            {
                ODocument Collator = results[i];
                // The edge itself is queried again because the index lives on the edge, not on the
                // collator vertex; only the first matching edge's Index is used.
                List<ODocument> CollateModelEdges = owner.Database.Query("Select from " + EdgeClassNames.CollatedDefined + " where in = " + Collator.ORID.RID + " and out= " + rawGroup.ORID.RID);
                if(CollateModelEdges.Count > 0)
                {
                    int CollateIndex = (int)CollateModelEdges[0]["Index"];
                    string RCodeQuery = CRUD.SelectVerticesOnIn(EdgeClassNames.CollatedOn, Collator.ORID);
               
                    List<ODocument> CollateRCodes = owner.Database.Query(RCodeQuery);
                    // A collator with recipe codes yields a parameter-based definition; one
                    // without them yields a definition only when its CollateIngredients flag is
                    // true, and is otherwise skipped.
                    if (CollateRCodes.Count > 0)
                    {
                        // Traverse returns the start vertex first, so index 1 is the first reached
                        // parameter; a recipe code with no parameter defines nothing.
                        List<ODocument> CollateRCodeParameter = owner.Database.Query("TRAVERSE out(\"UsesModelParameter\") FROM " + CollateRCodes[0].ORID);
                        if (CollateRCodeParameter.Count > 1)
                        {
                            CollateDefinition _definition = new CollateDefinition(this, Collator, new RevitParameter(owner, CollateRCodes[0], CollateRCodeParameter[1]), CollateIndex);
                            // Keyed by the definition's Index, so two collators sharing an index
                            // make Add throw an ArgumentException and abort construction.
                            _collate.Add(_definition.Index, _definition);
                        }
                    }
                    else if ((bool)Collator[PropertyNames.CollateIngredients])
                    {
                        CollateDefinition _definition = new CollateDefinition(this, Collator,  CollateIndex);
                        _collate.Add(_definition.Index, _definition);
                    }
                }
            }
    }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes are not doubled again;
        /// for example a"b becomes a\"b and a'b becomes a\'b. A null value becomes an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
        }

    /// <summary>
    /// Creates a new group based on the provided recipe and the group name, if not existing
    /// </summary>
    /// <param name="Recipe">The recipe to attahc the recipe group to</param>
    /// <param name="Name">Name of the recipe group</param>
    /// <returns></returns>
        public static RecipeGroup ByRecipeAndName(Recipe Recipe, string Name)
        {
            if(Recipe == null)
            {
                throw new InvalidOperationException("Recipe is null");
            }
            // The traversal yields the recipe plus the records one HasRecipe hop in, and the Name
            // filter keeps the matching group; if several match, only the first is used.
            string query = "select from (traverse in(" + EdgeClassNames.HasRecipe + ")  from " + Recipe.RID + " MAXDEPTH 1) where Name = \"" + EscapeSql(Name) + "\"";
            List<ODocument> results = Recipe.Database.Query(query);
            if (results.Count == 0)
                return null;
            RecipeGroup _recipeGroup = new RecipeGroup(Recipe.Owner, results[0]);
            return _recipeGroup;
        }
        /// <summary>
        /// Gets all Recipe Groups within the Book
        /// </summary>
        /// <param name="Book">Book</param>
        /// <returns></returns>
        public static List<RecipeGroup> ByBook(Book Book)
        {
            if (Book == null)
            {
                throw new InvalidOperationException("Book is null");
            }
            // The book is located by name rather than by RID, and the traversal runs from that
            // result over both group and sub-group edges, returning vertices and edge records
            // together.
            string Bookquery = CRUD.Select(VertexClassNames.Book, PropertyNames.Name + " = \"" + EscapeSql(Book.Name) + "\"", false);
            string query = "traverse out(\"" + EdgeClassNames.HasRecipeGroup + "\",\"" + EdgeClassNames.HasSubGroup + "\"),";
            query += "outE(\"" + EdgeClassNames.HasRecipeGroup + "\",\"" + EdgeClassNames.HasSubGroup + "\") from (" + Bookquery + ") strategy breadth_first";
            List<ODocument> results = Book.Database.Query(query);
            Dictionary<String, RecipeGroup> _recipeGroups = new Dictionary<string, RecipeGroup>();
            foreach (ODocument _rawDoc in results)
            {
                if (_rawDoc.OClassName.ToString() == VertexClassNames.RecipeGroup)
                {
                    RecipeGroup _group = new RecipeGroup(Book, _rawDoc);
                    _recipeGroups.Add(_group.RID, _group);
                }
                // An edge record links groups only when both of its ends were already turned into
                // RecipeGroup objects earlier in the breadth-first order; otherwise it is skipped
                // silently.
                if (_rawDoc.OClassName.ToString() == EdgeClassNames.HasSubGroup)
                {
                    if (_recipeGroups.ContainsKey(_rawDoc[PropertyNames.In].ToString()) && _recipeGroups.ContainsKey(_rawDoc[PropertyNames.Out].ToString()))
                    {
                        var parent = _recipeGroups.FirstOrDefault(n => n.Key == _rawDoc[PropertyNames.In].ToString());
                        var child = _recipeGroups.FirstOrDefault(n => n.Key == _rawDoc[PropertyNames.Out].ToString());

                        // SetParent is called on the group at the edge's In end with the group at
                        // its Out end as argument.
                        parent.Value.SetParent(child.Value);
                    }
                }

            }

            List<RecipeGroup> _RecipeGroups = new List<RecipeGroup>();
            foreach (KeyValuePair<String, RecipeGroup> _keyValue in _recipeGroups)
                _RecipeGroups.Add(_keyValue.Value);

            return _RecipeGroups;
        }

        /// <summary>
        /// Retrieves all Subgroups of the ParentGroup
        /// </summary>
        /// <param name="ParentGroup"></param>
        /// <returns></returns>
        public static Dictionary<String, RecipeGroup> ByParent(RecipeGroup ParentGroup)
        {
            if(ParentGroup == null)
            {
                throw new InvalidOperationException("ParentGroup is null");
            }
            var _database = ParentGroup.Database;
            // A null database returns null instead of an empty dictionary, so callers must check
            // for both.
            if (_database != null)
            {
                // The traversal starts at ParentGroup itself, so ParentGroup is also a RecipeGroup
                // record here and ends up in the returned dictionary alongside its sub-groups.
                string query = "traverse out(" + EdgeClassNames.HasSubGroup + "), outE(" + EdgeClassNames.HasSubGroup + ") from " + ParentGroup.RID + " strategy breadth_first";
                List<ODocument> results = _database.Query(query);
                Dictionary<String, RecipeGroup> _recipeGroups = new Dictionary<string, RecipeGroup>();

                foreach (ODocument _rawDoc in results)
                {
                    if (_rawDoc.OClassName.ToString() == VertexClassNames.RecipeGroup)
                    {
                        RecipeGroup _group = new RecipeGroup(ParentGroup.Owner, _rawDoc);
                        _recipeGroups.Add(_group.RID, _group);
                    }
                    if (_rawDoc.OClassName.ToString() == EdgeClassNames.HasSubGroup)
                    {
                        if (_recipeGroups.ContainsKey(_rawDoc[PropertyNames.In].ToString()) && _recipeGroups.ContainsKey(_rawDoc[PropertyNames.Out].ToString()))
                        {
                            var parent = _recipeGroups.FirstOrDefault(n => n.Key == _rawDoc[PropertyNames.In].ToString());
                            var child = _recipeGroups.FirstOrDefault(n => n.Key == _rawDoc[PropertyNames.Out].ToString());

                            parent.Value.SetParent(child.Value);
                        }
                    }
                }

                return _recipeGroups;

            }
            return null;
        }

        /// <summary>
        /// Gets all groups the recipe is intended for
        /// </summary>
        /// <param name="Recipe">The recipe to request the connected recipe groups for</param>
        /// <returns></returns>
        [MultiReturn(new[] { "RecipeGroups", "Errors" })]
        public static Dictionary<string, object> ByRecipe(Recipe Recipe)
        {
            if (Recipe == null)
            {
                throw new InvalidOperationException("Recipe is null");
            }
            string query = "traverse in(\"" + EdgeClassNames.HasRecipe + "\")  from " + Recipe.RID + " MAXDEPTH 1";

            List<string> _errors = new List<string>();
            List<RecipeGroup> recipeGroups = new List<RecipeGroup>();

            List<ODocument> results = Recipe.Database.Query(query);
            if (results.Count == 0)
            {
                _errors.Add(string.Format("Recipe {0} is missing in database.", Recipe.ORID.RID));
            }
            else
            {
                // The traversal returns the recipe first; removing it leaves only the groups one
                // hop in.
                if (results[0].OClassName == VertexClassNames.Recipe) results.RemoveAt(0);
                if (results.Count == 0)
                {
                    // The error is recorded, but processing continues, and the loop below simply
                    // runs over an empty list.
                    _errors.Add(string.Format("Recipe {0} is not associated to a recipe-group.", Recipe.ORID.RID));
                }

                foreach (ODocument _rgrp in results)
                {
                    query = "traverse out (" + EdgeClassNames.CollatedOn + ") from " + _rgrp.ORID.RID;
                    List<ODocument> CollateRCodes = Recipe.Database.Query(query);
                    // A group is added only when the CollatedOn traversal from it returns at least
                    // one record; the trimmed CollateRCodes list is not used further.
                    if (CollateRCodes.Count > 0)
                    {
                        if (CollateRCodes[0].OClassName == VertexClassNames.RecipeGroup) CollateRCodes.RemoveAt(0);
                        RecipeGroup recipeGroup = new RecipeGroup(Recipe.Owner, _rgrp);
                        recipeGroups.Add(recipeGroup);
                    }
                }
            }
            return new Dictionary<string, object> { { "RecipeGroups", recipeGroups }, { "Errors", _errors } };
        }
    }
}
