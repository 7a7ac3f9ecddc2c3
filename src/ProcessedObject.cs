using System;
using System.Collections.Generic;

using Autodesk.DesignScript.Runtime;
using Orient.Client;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// A DYNAMO object representing a Processed Object
    /// </summary>
    public class ProcessedObject
    {
        /// <summary>
        /// Kept for the object's lifetime although only the constructors assign it.
        /// </summary>
        private ProcessedModel _parent;
        private Book _owner;
        private ODocument _vertex;

        [IsVisibleInDynamoLibrary(false)]
        private Dictionary<string,ProcessedParameter> _processedParameters;
        internal Book Owner
        {
            get
            {
                return _owner;
            }
        }

        /// <summary>
        /// Id of the Class
        /// <para>This is an internal class</para>
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public ORID ORID { get
            {
                return _vertex.ORID;
            }
        }

        /// <summary>
        /// ID from the snapshot
        /// </summary>
        public string ObjectId
        {
            get
            {
                return _vertex[PropertyNames.ObjectId].ToString();
            }
        }

        internal void  AddParameter(ProcessedParameter Parameter)
        {
            if (_processedParameters == null) _processedParameters = new Dictionary<string,ProcessedParameter>();
            // Keyed by shared GUID, so adding two parameters with the same GUID throws.
            _processedParameters.Add(Parameter.SharedGuid,Parameter);
        }

        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedObject(ProcessedModel Parent, List<Recipe> Recipes, string ObjectId, string DesignPhase, string VersionGuid, DateTime VersionTime, string User )
        {
            _owner = Parent.Owner;
            _parent = Parent;
            // Without an owner nothing is written and _vertex stays null, so ORID and ObjectId
            // then throw.
            if (_owner != null)
            {
                 _vertex = _owner.Database.Create.Vertex(VertexClassNames.PObject)
                        .Set<string>(PropertyNames.PushGuid, VersionGuid)
                        .Set<DateTime>(PropertyNames.PushTime, VersionTime)
                        .Set<string>(PropertyNames.PushUser, User)
                        .Set<string>(PropertyNames.ObjectId, ObjectId)                       
                        .Set<string>(PropertyNames.DesignPhase, DesignPhase)
                        .Set<bool>(PropertyNames.Processed, false)
                        .Run();                
                        _owner.Database.Create.Edge(EdgeClassNames.HasPObject)
                        .From(Parent.ORID)
                        .To(_vertex.ORID).Run();
            // One edge per recipe links the object to every recipe it was processed against; an
            // empty list adds no edges.
            foreach (Recipe _recipe in Recipes)
            {
                _owner.Database.Create.Edge(EdgeClassNames.BasedOnRecipe)
                    .From(_vertex.ORID)
                    .To(_recipe.ORID).Run();
            }
            }
        }

        /// <summary>
        /// Wraps an existing vertex; nothing is written to the database.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedObject(ProcessedModel Parent, ODocument Vertex)
        {
            _parent = Parent;
            _owner = Parent.Owner;
            _vertex = Vertex;
        }

        /// <summary>
        /// Creates a Processed Obeject for a given Processed Model and list of connected recipes
        /// </summary>
        /// <param name="ProcessedModel">Processed Model the object belongs to</param>
        /// <param name="Recipes">List of Recipes</param>
        /// <param name="DesignPhase">Design Phase the object has been processed for</param>
        /// <param name="VersionGuid"></param>
        /// <param name="VersionTime"></param>
        /// <param name="User"></param>
        /// <param name="ObjectId">Object ID of the Revit Element</param>
        /// <returns></returns>
        public static ProcessedObject ByRevitModel(ProcessedModel ProcessedModel, List<Recipe> Recipes,string DesignPhase, 
            string VersionGuid, DateTime VersionTime, string User, string ObjectId)            
        {
            if (ProcessedModel == null || Recipes == null)
            {
                throw new InvalidOperationException("ProcessedModel or Recipe is null");
            }

            return new ProcessedObject(ProcessedModel,  Recipes, ObjectId, DesignPhase, VersionGuid, VersionTime, User);
        }

        /// <summary>
        /// Gets a Parameter value based on the Shared GUID of the parameter
        /// </summary>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedParameter ParameterValue(string parameterName)
        {
            // Returns null for an unknown GUID, or before any parameter is added, so callers must
            // check before reading Value.
            if(_processedParameters != null && _processedParameters.ContainsKey(parameterName)) return _processedParameters[parameterName];
            return null;
        }






    }
}
