/*
 * Wraps a vertex from the Templates class. ByName selects Templates records whose Name equals the
 * given text and wraps the first match, returning null when there is none.
 */
using System;
using System.Linq;

using Orient.Client;

using Autodesk.DesignScript.Runtime;

namespace DynamoBIMCookbook
{
    public class Template : baseItem
    {
        internal Template(Book Book, ODocument Vertex) : base(Book, Vertex) { }

        public static Template ByName(Book Book, string TemplateName)
        {
            var vertexes = Book.Database.Select().From(VertexClassNames.Template)
                .Where(PropertyNames.Name).Equals(TemplateName).ToList();
            if (vertexes.Count > 0) return new Template(Book, vertexes[0]);
            else return null;
        }
    }
}
