/*
 * Collects the Revit shared parameters linked to one recipe. It traverses the Needs, CalculatedBy,
 * HasParam and UsesCADParameter edges outward from the recipe's record ID, keeps only vertices of
 * the Revit parameters class, and keys them by shared GUID.
 */
using System.Collections.Generic;

namespace DynamoBIMCookbook
{
    public class RevitCADParameters
    {
        internal RevitCADParameters( ) { }

        public static Dictionary<string, RevitCADParameter> ByRecipe(Recipe recipe)
        {
            string traverse = "traverse out(" + EdgeClassNames.Needs;
            traverse += "," + EdgeClassNames.CalculatedBy;   // Get the CAD Parameters for the Calculation Methods
            traverse += "," + EdgeClassNames.HasParam;    // and the Revit parameters for Equations
            traverse += "," + EdgeClassNames.UsesCADParameter + ") from " + recipe.ORID;

            List<Orient.Client.ODocument> results = recipe.Database.Query(traverse);

            // An empty traverse returns null, not an empty dictionary, so callers must check for
            // null. Results that contain no parameter vertices still give an empty dictionary.
            if (results.Count == 0) return null;

            Dictionary < string, RevitCADParameter > paramList  = new Dictionary<string, RevitCADParameter>();
            foreach (var obj in results)
            {
                // The traverse yields every visited vertex, so the class check filters out
                // non-parameter records.
                if (obj[PropertyNames.Class].ToString() == VertexClassNames.RevitParams)
                    {
                        var newParam = new RevitCADParameter(obj);
                        // A repeated shared GUID makes Add throw.
                        paramList.Add(newParam.SharedGuid, newParam);
                    }
                }
            return paramList;
            
        }

    }   // class RevitCADParameters
}
