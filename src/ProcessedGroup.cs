/*
 * Records one processing of a RecipeGroup as a new PGroup vertex that copies the group's name and
 * description. The vertex is linked back to the group by a BasedOnGroup edge and, when a
 * ProcessedModel is given, from that model by a HasPGroup edge. Matching recipes are held in
 * memory through AddRecipe.
 */
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using System.Collections.Generic;

namespace DynamoBIMCookbook
{
    public class ProcessedGroup : baseItem
    {
        List<Recipe> _connectedRecipes;
        /// <summary>
        /// The cast holds because both constructors pass a RecipeGroup to SetParent.
        /// </summary>
        internal RecipeGroup Parent { get => (RecipeGroup)base.Parent; }

        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedGroup(RecipeGroup Group) :
            base(Group.Owner)
        {
            // Parent is set before the database work, so it is available even when Owner is null
            // and no vertex exists.
            SetParent(Group);
            _vertex = null;
            if (Owner != null)
            {
                var newVertex = Owner.Database.Create.Vertex(VertexClassNames.PGroup);
                newVertex.Set(PropertyNames.Name, Group.Name);
                newVertex.Set(PropertyNames.Desc, Group.Description);
                _vertex = newVertex.Run();
                Owner.Database.Create.Edge(EdgeClassNames.BasedOnGroup).From(_vertex.ORID).To(Group.ORID).Run();
            }
        }
        internal ProcessedGroup(ProcessedModel Model, RecipeGroup Group) :
            base(Group.Owner)
        {
            SetParent(Group);
            _vertex = null;
            if (Owner != null)
            {
                var newVertex = Owner.Database.Create.Vertex(VertexClassNames.PGroup);
                newVertex.Set(PropertyNames.Name, Group.Name);
                newVertex.Set(PropertyNames.Desc, Group.Description);
                _vertex = newVertex.Run();
                Owner.Database.Create.Edge(EdgeClassNames.BasedOnGroup).From(_vertex.ORID).To(Group.ORID).Run();
                Owner.Database.Create.Edge(EdgeClassNames.HasPGroup).From(Model.ORID).To(ORID).Run();
            }

        }
        /// <summary>
        /// Adds a recipe to the internal list replacing the grouping criteria with the recipe code
        /// </summary>
        /// <param name="Recipe"></param>
        internal void AddRecipe(Recipe Recipe)
        {
            // ConnectedRecipes stays null until the first recipe is added; the same recipe may be
            // added more than once.
            if (_connectedRecipes == null) _connectedRecipes = new List<Recipe>();
            _connectedRecipes.Add(Recipe);
        }

        internal List<Recipe> ConnectedRecipes { get => _connectedRecipes; }
    }
}
