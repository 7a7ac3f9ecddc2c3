/*
 * Finds the recipes that belong to one book by running an OrientDB traverse from the book vertex
 * through its group, subgroup and recipe edges. It keeps only recipe-class records and returns
 * them keyed by record ID.
 */
using System;
using System.Collections.Generic;

using Orient.Client;
using Autodesk.DesignScript.Runtime;

namespace DynamoBIMCookbook
{
    public class Recipes
    {
        [IsVisibleInDynamoLibrary(false)]
        internal Recipes(){}

        public static Dictionary<string,Recipe> RecipesByBook(Book book)
        {
            // Backslashes are escaped before quotes so the name can sit inside a double-quoted
            // query literal. If the order were reversed, the backslash added for each quote would
            // be doubled again. For example, a"b becomes a\"b. A null name matches an empty Name.
            string bookName = (book.Name ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            string traverse = "select from (traverse out(" + EdgeClassNames.HasRecipeGroup;
            traverse += "," + EdgeClassNames.HasSubGroup;
            traverse += "," + EdgeClassNames.HasRecipe + ")  from (select from ";
            traverse += VertexClassNames.Book + " where Name=\"" + bookName + "\")) where @class=\"" + VertexClassNames.Recipe + "\"";

            List<ODocument> results = book.Database.Query(traverse);   // Get the Recipes here
            Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
            foreach(var obj in results)
            {
                var newRecipe = new Recipe(book, obj);
                // Dictionary.Add throws if two results share an RID.
                recipes.Add(newRecipe.RID, newRecipe);
            }
            return recipes;
        }

    }
}
