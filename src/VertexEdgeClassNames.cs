/*
 * Holds the OrientDB vertex and edge class names used to build graph queries. They are static
 * fields, not constants, so any code in the assembly can reassign them.
 */
namespace DynamoBIMCookbook
{
    internal static class VertexEdgeClassNames
    {
        /// <summary>
        /// Vertex class names.
        /// </summary>
        internal static string BookClass = "BIM_Cookbooks";
        internal static string RecipeClass = "Recipes";
        internal static string RevitParamsClass = "RevitSharedParameters";
        /// <summary>
        /// Edge class names.
        /// </summary>
        internal static string HasRecipeGroupEdge = "HasRecipeGroup";
        internal static string HasSubGroupEdge = "HasSubGroup";
        internal static string HasRecipeEdge = "HasRecipe";
        internal static string NeedsEdge = "Needs";
        internal static string CalcByEdge = "CalculatedBy";
        internal static string HasParamEdge = "HasParameter";
        internal static string CADParamForEdge = "CADParameterFor";
    }


}
