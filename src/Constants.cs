/*
 * Holds the text names that the rest of the code puts into OrientDB queries and record writes: the
 * database and base names, the vertex classes, the edge classes and the record fields, plus a
 * model-type enum hidden from the Dynamo library. Queries read these values when they are built,
 * so changing a string changes which class, edge or field they touch. The C# field names do not
 * always match the stored names, and only the string value has to match the database.
 */
using System;

using Orient.Client;

using Autodesk.DesignScript.Runtime;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Database naming constants
    /// </summary>
    static class DatabaseConsts
    {
        internal static string dBName = "BIM_Cookbook";
        internal static string SELLEVELBase = "SELLEVEL Cookbook";
        internal static string SelmelioBase = "Selmelio CookBook";
    }

    /// <summary>
    /// Vertex class name constants
    /// </summary>
    static class VertexClassNames
    {
        /// <summary>
        /// Queries use these strings in From(...), and traverse results are filtered by comparing a
        /// record's OClassName with them exactly.
        /// </summary>
        internal static string Book = "BIM_Cookbooks";
        internal static string RecipeGroup = "RecipeGroups";
        internal static string Recipe = "Recipes";
        internal static string RevitParams = "RevitSharedParameters";
        internal static string PModel = "ProcessedModels";
        internal static string PDoc = "ProcessedDocuments";
        internal static string PGroup = "ProcessedGroups";
        internal static string PRecipe = "ProcessedRecipes";
        internal static string PObject = "ProcessedObjects";
        internal static string PIngredient = "ProcessedIngredients";
        internal static string Parameters = "Parameters";
        internal static string PParameter = "ProcessedParameters";
        internal static string CollateObject = "CollateDefinitions";
        internal static string Calc = "Calculations";
        internal static string Ingredient = "Ingredients";
        internal static string GroupFormulas = "GroupFormulas";
        internal static string Header = "RecipesHeaders";
        internal static string Template = "Templates";
    }
    /// <summary>
    /// Edge class name constants
    /// </summary>
    static class EdgeClassNames
    {
        /// <summary>
        /// A traversal follows only the edge classes it is given, so changing one of these values
        /// drops those links from every traversal that lists it.
        /// </summary>
        internal static string HasRecipeGroup = "HasRecipeGroup";
        internal static string HasSubGroup = "HasSubGroup";
        internal static string HasRecipe = "HasRecipe";
        internal static string CollatedOn = "CollatedOn";
        /// <summary>
        /// The stored name is "DefinedBy". BasedOnGroup, UsesCADParameter, CollationFormula and
        /// TemplateLink also differ from their stored names, and so do the vertex names
        /// CollateObject and Header.
        /// </summary>
        internal static string CollatedDefined = "DefinedBy";
        /// <summary>
        /// Needs edges run from a recipe (out) to an ingredient (in) and carry Sequence and
        /// Discipline.
        /// </summary>
        internal static string Needs = "Needs";
        internal static string CalculatedBy = "CalculatedBy";
        internal static string HasParam = "HasParameter";
        internal static string UsesCADParameter = "UsesModelParameter";
        internal static string RecipeParameter = "UsesRecipeParameter";
        internal static string HasNewVersion = "HasNewVersion";
        internal static string HasPModel = "HasPModel";
        internal static string HasDocument = "HasDocument";
        internal static string HasPObject = "HasPObject";
        internal static string HasPRecipe = "HasPRecipe";
        internal static string HasPIngredient = "HasPIngredient";
        internal static string BasedOnRecipe = "BasedOnRecipe";
        internal static string BasedOnGroup = "BasedOn";
        internal static string HasPParam = "HasPParameter";
        internal static string HasPGroup = "HasPGroup";
        internal static string CollationFormula = "GroupCalculatedBy";
        internal static string HeaderLink = "RecipesHeaderChild";
        internal static string TemplateLink = "HeaderOf";
    }
    /// <summary>
    /// Most readers call ToString() on these fields directly, so a missing field throws unless the
    /// reader checks first, as the Remark and Units readers do.
    /// </summary>
    static class PropertyNames
    {
        /// <summary>
        /// The fields in which a record carries its own id and class.
        /// </summary>
        internal static string ORID = "@ORID";
        internal static string Class = "@OClassName";
        internal static string Id = "Id";
        internal static string Name = "Name";
        internal static string Desc = "Description";
        internal static string RecipeCode = "RecipeCode";
        internal static string EstimateCode = "EstimateCode";
        /// <summary>
        /// The stored field is "ParamMatchingValue", and one recipe query also writes that name out
        /// literally, so a change here must be made there too.
        /// </summary>
        internal static string RecipeMatchingValue = "ParamMatchingValue";
        internal static string SharedGuid = "Shared_Guid";
        /// <summary>
        /// These are the endpoint fields of an edge record: out is the source vertex and in is the
        /// target, as used by the Where("out") lookups on Needs edges.
        /// </summary>
        internal static string In = "in";
        internal static string Out = "out";
        internal static string FileGuid = "FileGuid";
        internal static string Version = "Version";
        internal static string CADFile = "CADFile";
        internal static string ModelType = "Type";
        internal static string DesignPhase = "DesignPhase";
        internal static string ObjectId = "ObjectId";
        internal static string PushGuid = "PushGuid";
        internal static string PushTime = "PushTime";
        internal static string PushUser = "PushUser";
        internal static string Units = "Units";
        internal static string Definition = "Definition";
        internal static string Value = "Value";
        internal static string Processed = "ProcessedByCalculation";
        internal static string Form = "Formula";
        internal static string Const = "Constants";
        internal static string Remark = "Remarks";
        internal static string Sequence = "Sequence";
        internal static string Discipline = "Discipline";
        internal static string Parameters = "Parameters";
        internal static string VarInFor = "VariableInFormula";
        internal static string AutoCollate = "AutoCollate";
        /// <summary>
        /// CalculationOption, RecipeCode and RecipeCodeIndex are joined with dots into one
        /// ingredient key. For example, "%", "L.func.g0" and "1" give "%.L.func.g0.1". A repeated
        /// key throws when edges are gathered into dictionaries.
        /// </summary>
        internal static string CalculationOption = "CalculationOption";
        internal static string RecipeCodeIndex = "RecipeCodeIndex";
        internal static string CalcDef = "CalculationDefinition";
        internal static string CollateIngredients = "CollateOnIngredientCode";
        internal static string Code = "Code";
        internal static string Wildcard = "Wildcard";
    }
    [IsVisibleInDynamoLibrary(false)]
    internal enum ModelType
    {
        RVT = 0,
        C3D = 1
    }
}
