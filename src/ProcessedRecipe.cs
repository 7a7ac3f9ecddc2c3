using System.Collections.Generic;
using System.Linq;

using Autodesk.DesignScript.Runtime;
using Orient.Client;


namespace DynamoBIMCookbook
{
    /// <summary>
    /// Processed Recipe, a DYNAMO representation of a recipe linked to a processed object from the database
    /// </summary>
    public class ProcessedRecipe: baseItem
    {
        /// <summary>
        /// Empty until AddIngredient is called; a recipe without ingredients calculates nothing.
        /// </summary>
        private ProcessedGroup _group;
        private List<Ingredient> _ingredients = new List<Ingredient>();
        /// <summary>
        /// Null until the first AddObject call; AutoCollate and Calculate both enumerate it, so at
        /// least one object must be added before either runs.
        /// </summary>
        private List<ProcessedObject> _connectedObjects;
        private CollateGroups _ObjectGroups;

        /// <summary>
        /// Processed Group this Recipe belongs to
        /// </summary>
        public ProcessedGroup Group
        {
            get => _group;
        }

        /// <summary>
        /// The base takes the recipe's owner, so a recipe without an owner yields an instance with
        /// no vertex and no edge in the database.
        /// </summary>
        internal ProcessedRecipe(ProcessedGroup Group, Recipe Recipe, string Discipline):base(Recipe.Owner)
        {
            _group = Group;
            if(Owner != null)
            {
                _vertex = Owner.Database.Create.Vertex(VertexClassNames.PRecipe)
                    .Set<string>(PropertyNames.Name, Recipe.Name)
                    .Set<string>(PropertyNames.Desc, Recipe.Description)
                    .Set<string>(PropertyNames.RecipeMatchingValue, Recipe.MatchingValue)
                    .Set<string>(PropertyNames.RecipeCode, Recipe.RecipeCode)
                    .Set<string>(PropertyNames.Remark, Recipe.Remark)
                    .Run();
                // The discipline is stored on the edge, not on the vertex, so the same recipe
                // vertex data can hang under a group per discipline.
                Owner.Database.Create.Edge(EdgeClassNames.HasPRecipe)
                    .From(Group.ORID)
                    .To(_vertex.ORID)
                    .Set<string>(PropertyNames.Discipline, Discipline)
                    .Run();
            }
        }

        /// <summary>
        /// Associates a processed object with this Recipe
        /// </summary>
        /// <param name="Object"></param>
        internal  void AddObject(ProcessedObject Object)
        {
            if (_connectedObjects == null) _connectedObjects = new List<ProcessedObject>();
            _connectedObjects.Add(Object);
        }

        /// <summary>
        /// Associates an ingredient with this Reicpe
        /// </summary>
        /// <param name="Ingredient"></param>
        internal void AddIngredient(Ingredient Ingredient)
        {
            _ingredients.Add(Ingredient);
        }

        /// <summary>
        /// Collates connected objects together that share the Definition.Parameter.Value
        /// </summary>
        /// <param name="Definition"></param>
        internal void AutoCollate(CollateDefinition Definition)
        {
            // Rebuilt from scratch on every call, so repeated collation does not accumulate
            // objects from earlier runs.
            _ObjectGroups = new CollateGroups();
            foreach (ProcessedObject processedObject in _connectedObjects)
            {
                string ParameterSharedGuid = Definition.Parameter.SharedGuid;
                // ParameterValue returns null when the object lacks this shared GUID; every
                // connected object must carry the collate parameter, as a calculated one must.
                string ParameterValue = (processedObject.ParameterValue(ParameterSharedGuid) ??
                    throw new System.FormatException($"Object {processedObject.ObjectId} has no value of parameter {ParameterSharedGuid}")).Value;
                // Objects with equal parameter values share one group, e.g. three walls with
                // values A, B, A give two groups holding two and one objects.
                if (!_ObjectGroups.ContainsKey(ParameterValue))
                {
                    CollateGroup _group = new CollateGroup(ParameterValue);
                    _ObjectGroups.Add(ParameterValue, _group);
                    _group.AddObject(processedObject);
                }
                else
                {
                    
                    CollateGroup _group = _ObjectGroups[ParameterValue];
                    _group.AddObject(processedObject);
                }
            }
        }

        /// <summary>
        /// Performs the calculation for all ingredients and all objects
        /// </summary>
        /// <param name="group"></param>
        /// <param name="Recipe"></param>
        /// <returns></returns>
        internal List <ProcessedIngredient> Calculate(ProcessedGroup group, ProcessedRecipe Recipe)
        {
            CollateDefinition _collate = null;

            // Only the definition stored under key 1 is used; a collate dictionary that has
            // entries but none at index 1 throws on lookup.
            if(group.Parent.CollateGroup.Count > 0)
            {
                int _codeIndex = 1;
                _collate = group.Parent.CollateGroup[_codeIndex];
                if (_collate.AutoCollate)
                {
                    // AutoCollate rebuilds the groups on each pass, so repeating it per object
                    // gives the same result as one call.
                    foreach (ProcessedObject processedObject in _connectedObjects)
                    {
                        // Groups are built on the Recipe argument, but the loop below reads this
                        // instance's _ObjectGroups; the two must be the same object for grouping
                        // to apply.
                        Recipe.AutoCollate(_collate);
                    }
                }
            }
            

            List<ProcessedIngredient> PrIngredients = new List<ProcessedIngredient>();
            foreach (Ingredient _ingredient in _ingredients)
            {
                // Without a collate definition each object gets its own processed ingredient, e.g.
                // three objects and two ingredients give six results.
                if (_collate == null)
                {
                    foreach (ProcessedObject processedObject in _connectedObjects)
                    {
                        ProcessedIngredient _PrIngredient = new ProcessedIngredient(Recipe, _ingredient);
                        PrIngredients.Add(_PrIngredient);
                        // Each object's own processed ingredient starts its own series, so the
                        // flag is true for every object.
                        _PrIngredient.Calculation(_ingredient.Calculation, processedObject, true);
                    }       
                }
                else if (_collate.AutoCollate)
                {                    
                    // With auto-collation one processed ingredient is produced per distinct
                    // parameter value, accumulating all objects in that group.
                    foreach (KeyValuePair<string, CollateGroup> objGroup in _ObjectGroups)
                    {
                        bool first = true;                                             
                        ProcessedIngredient _PrIngredient = null;
                        foreach (ProcessedObject processedObject in objGroup.Value.Objects)
                        {
                            // The first object in a group creates the processed ingredient; later
                            // objects add to that same instance with first set to false.
                            if (first)
                            {
                                _PrIngredient = new ProcessedIngredient(Recipe, _ingredient);
                                PrIngredients.Add(_PrIngredient);
                            }
                            _PrIngredient.Calculation(_ingredient.Calculation, processedObject, first);
                            first = false;
                    
                        }        
                    }
                }
                else
                {
                    // A collate definition without auto-collation sums all connected objects into
                    // a single processed ingredient per ingredient.
                    bool first = true;
                    ProcessedIngredient _PrIngredient = null;
                    foreach (ProcessedObject processedObject in _connectedObjects)
                    {
                        if(first)
                        {
                            _PrIngredient = new ProcessedIngredient(Recipe, _ingredient);
                            PrIngredients.Add(_PrIngredient);
                        }
                        _PrIngredient.Calculation(_ingredient.Calculation, processedObject, first);
                        first = false;
                    }
                }
            }

            // Results are ordered by ingredient, then by object or group within each ingredient.
            return PrIngredients;
        }
        /// <summary>
        /// Creats a Processed Recipe based on a Processed Group and a connected Recipe
        /// </summary>
        /// <param name="Group">Processed Group</param>
        /// <param name="Recipe">Recipe connected to the group</param>
        /// <param name="Discipline">Discipline the recipe applies to</param>
        /// <returns></returns>
        public static ProcessedRecipe ByProcessedGroupAndObject(ProcessedGroup Group, Recipe Recipe,string Discipline)
        {          
            return new ProcessedRecipe(Group, Recipe,Discipline);
        }

    }
}
