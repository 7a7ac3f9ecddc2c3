using Autodesk.DesignScript.Runtime;
using Orient.Client;
using System;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Links one collate definition vertex to its recipe group, optionally with the parameter it
    /// collates and its position in the list.
    /// </summary>
    public class CollateDefinition : baseItem
    {
        internal RevitParameter _parameter;
        internal int _index;
        /// <summary>
        /// Instatiates an instance of the CollateDefinition class.
        /// </summary>
        /// <param name="Parent">The recipe group to wich this collate definition belongs</param>
        /// <param name="Definition">The collate definition</param>
        /// <param name="Parameter">The parameter actually collated</param>
        /// <param name="Index">The index in the list of collate definitiins</param>
        [IsVisibleInDynamoLibrary(false)]
        internal CollateDefinition(RecipeGroup Parent, ODocument Definition, RevitParameter Parameter,int Index):base(Parent.Owner,Definition)
        {
            _parameter = Parameter;
            _index = Index;
        }
        /// <summary>
        /// Instatiates an instance of the CollateDefinition class.
        /// </summary>
        /// <param name="Parent">The recipe group to wich this collate definition belongs</param>
        /// <param name="Definition">The collate definition</param>
        /// <param name="Index">The index in the list of collate definitiins</param>
        [IsVisibleInDynamoLibrary(false)]
        internal CollateDefinition(RecipeGroup Parent, ODocument Definition, int Index) : base(Parent.Owner, Definition)
        {
            _index = Index;
        }
        /// <summary>
        /// The index of the definition in the recipe list
        /// </summary>
        internal int Index { get => _index; }
        internal RevitParameter Parameter { get => _parameter; }
        /// <summary>
        /// The cast throws if the vertex has no boolean AutoCollate property.
        /// </summary>
        internal bool AutoCollate { get => (bool)_vertex[PropertyNames.AutoCollate]; }
    }
}
