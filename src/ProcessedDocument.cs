using Autodesk.DesignScript.Runtime;
using Orient.Client;
using Orient.Client.API.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DynamoBIMCookbook
{
    public class ProcessedDocument
    {
        internal ODocument _vertex;
        object _owner;

        [IsVisibleInDynamoLibrary(false)]
        public ORID ORID { get { return _vertex.ORID; } }
        public string RID { get { return _vertex.ORID.RID; } }
        public string NodeClass { get { return _vertex.OClassName; } }
        /// <summary>
        /// Throws if the stored FileGuid is missing or not in GUID format; SFileGuid returns the
        /// raw text instead.
        /// </summary>
        public Guid FileGuid { get { return Guid.Parse(_vertex[PropertyNames.FileGuid].ToString()); } }
        public string SFileGuid { get { return _vertex[PropertyNames.FileGuid].ToString(); } }
        /// <summary>
        /// The cast assumes the Version property comes back from the database as a DateTime, as the
        /// creating constructor stores it.
        /// </summary>
        public DateTime Version { get { return (DateTime)_vertex[PropertyNames.Version]; } }
        public string CadFile { get { return _vertex[PropertyNames.CADFile].ToString(); } }
        public string DesignPhase { get { return _vertex[PropertyNames.DesignPhase].ToString(); } }
        public string ModelType { get { return _vertex[PropertyNames.ModelType].ToString(); } }

        /// <summary>
        /// Creates a ProcessedDocument that wraps an existing vertex from the database
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedDocument(Book Owner, ODocument Vertex)
        {
            _owner = Owner;
            _vertex = Vertex;
        }

        /// <summary>
        /// Creates a Processed document vertex in the owner's database from the given
        /// model file, design phase and file GUID
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedDocument(Book Owner, string ModelFile, string DesignPhase, string FileGuid)
        {
            _owner = Owner;
            // With no owner there is no database to write to, so _vertex stays null and every
            // property accessor that reads it will throw.
            _vertex=null;
            if (Owner != null)
            {
                var newPdoc = Owner.Database.Create.Vertex(VertexClassNames.PDoc);
                // Each vertex gets a fresh Id.
                newPdoc.Set(PropertyNames.Id, Guid.NewGuid().ToString());
                newPdoc.Set(PropertyNames.Version, DateTime.Now);
                newPdoc.Set(PropertyNames.CADFile, ModelFile);
                newPdoc.Set(PropertyNames.FileGuid, FileGuid);
                newPdoc.Set(PropertyNames.ModelType, Owner._modelType.ToString());
                newPdoc.Set(PropertyNames.DesignPhase, DesignPhase);
                // Run sends the create command; the returned document becomes the wrapped vertex.
                _vertex = newPdoc.Run();
                Owner.Database.Create.Edge(EdgeClassNames.HasDocument).From(Owner.ORID).To(_vertex.ORID).Run();
            }
        }

        /// <summary>
        /// Logs a Document in the database.
        /// </summary>
        /// <param name="Book"></param>
        /// <param name="FileGuid"></param>
        /// <param name="ModelFileName"></param>
        /// <param name="DesignPhase"></param>
        /// <returns></returns>

        public static ProcessedDocument ByRevitModel(Book Book, string FileGuid, string ModelFileName, string DesignPhase )
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. A null FileGuid searches for an empty string.
            var escapedFileGuid = (FileGuid ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            var searchForPdoc = "select from (traverse out(" + EdgeClassNames.HasDocument + ") from " + Book.RID + ")" +
                                 " where " + PropertyNames.FileGuid + " =\"" + escapedFileGuid + "\"";
            List<ODocument> searchResults = Book.Database.Query(searchForPdoc);
            if (searchResults.Count == 0) //if Results is empty, no ProcessedDocuments exist with the same FileGuid; create a new ProcessedDocument 
            {
                return new ProcessedDocument(Book, ModelFileName, DesignPhase, FileGuid);
            }

            else
            {
                // When a match exists but the first result is not a PDoc vertex, null is returned;
                // otherwise the existing document is.
                if (searchResults[0].OClassName != VertexClassNames.PDoc) return null;
                return new ProcessedDocument(Book, searchResults[0]);
            }
        }
    }
}
