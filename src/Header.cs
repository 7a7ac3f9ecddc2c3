/*
 * Represents a node in a tree of headers stored as OrientDB vertices, with HeaderLink edges from
 * parent to child and TemplateLink edges from a template to each root header. The loading
 * constructor follows those edges recursively, so one call builds the whole subtree ordered by
 * wildcard. FindChild then descends that subtree by matching a code against each child's wildcard
 * prefix. InDbByJSON creates or updates a single header from JSON and rewires its incoming links
 * to match the definition, collecting problems in an error list. AddIngredient groups ingredient
 * documents under the code they were matched with.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DynamoBIMCookbook
{
    public class Header : baseItem
    {
        /// <summary>
        /// Null until the loading constructor finds at least one child; HasChildren and FirstChild
        /// treat null and empty the same way.
        /// </summary>
        List<Header> _children;
        /// <summary>
        /// Ingredient documents keyed by code, filled only through AddIngredient; null until the
        /// first add.
        /// </summary>
        Dictionary<string, List<ODocument>> _ingredients;
        public string Wildcard { get => _vertex[PropertyNames.Wildcard].ToString(); }
        public string Code { get => _vertex[PropertyNames.Code].ToString(); }
        public string Description { get => _vertex[PropertyNames.Desc].ToString(); }

        internal Dictionary<string,List<ODocument>> Ingredients { get => _ingredients; }

        internal bool HasChildren
        {
            get
            {
                if (_children == null) return false;
                if (_children.Count == 0) return false;
                return true;
            }
        }
        internal bool HasIngredients
        {
            get
            {
                if (_ingredients == null) return false;
                if (_ingredients.Count == 0) return false;
                return true;
            }
        }
        /// <summary>
        /// True only when a later sibling exists, not merely any sibling. It is false with no
        /// parent, with a Template parent, and for the last child, so NextSibling never asks Next
        /// for an index past the end.
        /// </summary>
        internal bool HasSiblings
        {
            get
            {
                if (Parent == null) return false;
                if (Parent.GetType() == typeof(Template)) return false;
                // The cast assumes any parent that is not a Template is a Header.
                return !((Header)Parent).IsLastChild(this); 
            }
        }
        /// <summary>
        /// The first child, or null
        /// </summary>
        internal Header FirstChild
        {
            get
            {
                if (_children == null) return null;
                if (_children.Count == 0) return null;
                return _children[0];
            }
        }
        /// <summary>
        /// Get the sibling that follows
        /// </summary>
        internal Header NextSibling
        {
            get
            {
                if(!HasSiblings) return null;
                return ((Header)Parent).Next(this);
            }
        }
        /// <summary>
        /// Returns the child after Sibling. If Sibling is not in the list, IndexOf gives -1 and the
        /// first child comes back. The last child would index out of range, which NextSibling
        /// avoids by checking HasSiblings first.
        /// </summary>
        internal Header Next(Header Sibling)
        {
            return _children[_children.IndexOf(Sibling)+1];
        }
        /// <summary>
        /// Last() throws on an empty list; callers only reach this for a parent that holds this
        /// header among its children.
        /// </summary>
        private bool IsLastChild(Header header)
        {
            return _children.Last() == header;
        }
        #region Constructor

        /// <summary>
        /// Creates a new Header vertex from the definition's code, description and wildcard. No
        /// parent is set and no edge is made, so InDbByJSON links it afterwards; _vertex stays null
        /// when Owner is null.
        /// </summary>
        internal Header(Book Book,HeaderDefinition Definition):base(Book)
        {
            _vertex = null;
            if (Owner != null)
            {
                _vertex = Owner.Database.Create.Vertex(VertexClassNames.Header)
                    .Set(PropertyNames.Code, Definition.Code)
                    .Set(PropertyNames.Desc, Definition.Description)
                    .Set(PropertyNames.Wildcard, Definition.Wildcard).Run();
            }
        }

        /// <summary>
        /// Wraps an existing vertex. With StepThrough it queries the vertices at the in end of
        /// HeaderLink edges leaving this one, sorted by wildcard, and builds each as a child the
        /// same way, so the whole subtree loads in one call. Without StepThrough no children are
        /// loaded.
        /// </summary>
        internal Header(Book Book,baseItem Parent, ODocument Vertex,bool StepThrough) : base(Book,Vertex)
        {
            SetParent(Parent);
            if (StepThrough)
            {
                List<ODocument> headers = Book.Database.Select("Expand(in)").From(EdgeClassNames.HeaderLink).Where("out").Equals(ORID)
                    .OrderBy(PropertyNames.Wildcard).ToList();
                if (headers.Count > 0)
                {
                    foreach (ODocument oHeader in headers)
                    {
                        Header header = new Header(Book,this,oHeader, StepThrough);
                        if (_children == null) _children = new List<Header>();
                        _children.Add(header);
                    }
                }
            }
        }


        #endregion

        #region Internal Methods
        /// <summary>
        /// Update the header using the properties of the definition
        /// </summary>
        /// <param name="Definition">A headerdefinition</param>
        internal void Update(HeaderDefinition Definition)
        {
            // Writes the three definition properties to the database only; this method does not
            // touch _vertex.
            Owner.Database.Update(ORID)
                .Set(PropertyNames.Code, Definition.Code)
                .Set(PropertyNames.Desc, Definition.Description)
                .Set(PropertyNames.Wildcard, Definition.Wildcard)
                .Run();
        }
        #endregion

        #region Constructors by
        /// <summary>
        /// Creates a Header object
        /// </summary>
        /// <param name="Book">The Book this header is stored in</param>
        /// <param name="JSON">The definitopn in formatted JSON</param>
        /// <returns>a header object</returns>
        [MultiReturn(new[] { "Headers", "Errors" })]
        public static Dictionary<string, object> InDbByJSON(Book Book,string JSON)
        {
            // Errors are returned beside the header instead of thrown, except for failures outside
            // the try blocks, such as JSON parsing or the lookup queries.
            List<string> errors = new List<string>();
            List<ODocument> result = null;
            Header hHeader = null;

            // A null Book or a blank JSON string skips all work and returns a null header with one
            // error.
            if (Book == null) errors.Add("Book is null");
            else
            if (string.IsNullOrWhiteSpace(JSON)) errors.Add("JSON empty");
            else
            {
                // An ORID of NEW in any case asks for a new vertex; any other value must be the
                // @rid of an existing Header vertex.
                HeaderDefinition definition = JsonConvert.DeserializeObject<HeaderDefinition>(JSON);
                bool recreate = false;
                bool rewire = false;
                //Do we need to recreate the header

                if ("NEW".Equals(definition.ORID?.ToUpper()))
                {
                    recreate = true;
                }
                else
                {
                    result = Book.Database.
                    Select().
                    From(VertexClassNames.Header).
                    Where("@rid").
                    Equals(definition.ORID).ToList();

                    // A missing vertex is reported but still recreated, so the result can carry
                    // both a new header and this error.
                    if (result.Count == 0)
                    {
                        errors.Add($"Missing header in database. {definition.ORID} should be available!, recreated");
                        recreate = true;
                    }
                }
                // create or update
                if (recreate)
                {
                    try
                    {
                        hHeader = new Header(Book, definition);
                    }
                    catch (Exception exception)
                    {
                        hHeader = null;
                        errors.Add(exception.Message);
                    }
                    // A new vertex has no links yet, so rewiring is always requested; it is only
                    // acted on if creation succeeded.
                    rewire = true;
                }
                else
                {
                    // Loaded without parent or children, since only this vertex's own links are
                    // touched here.
                    hHeader = new Header(Book, null, result[0], false);
                    try
                    {
                        hHeader.Update(definition);
                        // Both HeaderLinkORID and HeaderLink set to _ mark a root header, whose
                        // parent is the template named by TemplateORID. All incoming header links
                        // are removed first.
                        if (definition.HeaderLinkORID == "_" && definition.HeaderLink == "_")
                        {
                            //it is a root node. Existing links must be removed
                            result = Book.Database.Select().From(EdgeClassNames.HeaderLink).Where("in").Equals(hHeader.ORID).ToList();
                            if (result.Count > 0)
                            {
                                foreach (ODocument link in result)
                                {
                                    Book.Database.Delete.Edge().From((ORID)link["out"]).To((ORID)link["in"]).Run();
                                }
                            }
                            // TemplateLink edges from other templates are deleted. A link already
                            // coming from TemplateORID is kept and clears rewire, so no duplicate
                            // edge is created; with no incoming template link at all, rewire stays
                            // true.
                            result = Book.Database.Select().From(EdgeClassNames.TemplateLink).Where("in").Equals(hHeader.ORID).ToList();
                            if(result.Count > 0)
                            {
                                rewire = true;
                                foreach (ODocument link in result)
                                {
                                    if (!link["out"].ToString().Equals(definition.TemplateORID))
                                        Book.Database.Delete.Edge().From((ORID)link["out"]).To((ORID)link["in"]).Run();
                                    else
                                        rewire = false;
                                }
                            }
                            else
                                rewire = true;
                        }
                        else
                        {
                            // A non-root header loses all template links and keeps only a header
                            // parent link matching HeaderLink.
                            result = Book.Database.Select().From(EdgeClassNames.TemplateLink).Where("in").Equals(hHeader.ORID).ToList();
                            if (result.Count > 0)
                            {
                                foreach (ODocument link in result)
                                {
                                    Book.Database.Delete.Edge().From((ORID)link["out"]).To((ORID)link["in"]).Run();
                                }
                            }
                            // Same rule for header links: edges from any vertex other than
                            // HeaderLink are deleted, and a matching one keeps rewire false so the
                            // existing edge is reused.
                            result = Book.Database.Select().From(EdgeClassNames.HeaderLink).Where("in").Equals(hHeader.ORID).ToList();
                            if (result.Count > 0)
                            {
                                rewire = true;
                                foreach (ODocument link in result)
                                {
                                    if (!link["out"].ToString().Equals(definition.HeaderLink))
                                        Book.Database.Delete.Edge().From((ORID)link["out"]).To((ORID)link["in"]).Run();
                                    else
                                        rewire = false;
                                }
                            }
                            else
                                rewire = true;
                        }

                    }
                    catch(Exception exception)
                    {
                        errors.Add(exception.Message);
                    }
                }

                // Runs for a new header, or when no matching incoming link was found during the
                // update.
                if (hHeader != null && rewire)
                {
                    if (definition.HeaderLinkORID == "_" && definition.HeaderLink == "_")
                    {
                        // A root header is linked from the template with a TemplateLink edge.
                        Book.Database.Create.Edge(EdgeClassNames.TemplateLink).From(definition.TemplateORID).To(hHeader.ORID).Run();
                    }
                    else
                    {
                        // With HeaderLinkORID set to -, HeaderLink holds the parent's Code rather
                        // than an ORID, and the first Header vertex with that code becomes the
                        // parent.
                        if (definition.HeaderLinkORID == "-")       // there is a header this header belongs to
                        {
                            List<ODocument> headers = Book.Database.Select().From(VertexClassNames.Header).Where(PropertyNames.Code).Equals(definition.HeaderLink).ToList();
                            if (headers.Count == 0)
                            {
                                errors.Add($"Parent header {definition.HeaderLink} not found.");
                            }
                            else
                            {
                                Book.Database.Create.Edge(EdgeClassNames.HeaderLink).From(headers[0].ORID).To(hHeader.ORID).Run();
                            }
                        }
                        else
                        {
                            // Otherwise the parent header is named by its ORID in HeaderLink.
                            ORID oParent = new ORID(definition.HeaderLink);
                            Book.Database.Create.Edge(EdgeClassNames.HeaderLink).From(oParent).To(hHeader.ORID).Run();
                        }
                    }
                }
            }
            // Keys match the MultiReturn names; Headers is null when the book or JSON was missing
            // or creation failed.
            return new Dictionary<string, object>
            {
                ["Headers"] = hHeader,
                ["Errors"] = errors
            };
        }

        #endregion

        #region Internal methods
        /// <summary>
        /// For a given Recipe Code, find the associated header - progressive tree transversal
        /// </summary>
        internal Header FindChild(string Code)
        {
            // if the code matches the header code, find the child that matches the recipecde
            
            bool found = false;
            int index = 0;
            Header childHeader = null;
            // Children are in wildcard order from the loading constructor, so the first matching
            // child in that order decides the branch taken.
            if (_children != null)
            {
                // Each child's wildcard minus its last character is compared with the same-length
                // prefix of Code; for example, wildcard 21* becomes 21 and matches code 2130.
                // Since FindChild returns this when nothing deeper matches, the first matching
                // child ends the search. With no match at all, this header is returned, so the
                // result is never null.
                while (!found && index < _children.Count)
                {
                    string childCode = _children[index].Wildcard;
                    childCode = childCode.Substring(0, childCode.Length - 1);
                    if (Code.Substring(0,childCode.Length).Equals(childCode))
                    {
                        childHeader = _children[index].FindChild(Code);
                        if (childHeader != null) return childHeader;
                    }
                    index++;
                }
            }
            // if there is a match, there is no child or the child doesn't match.
            return this;
        }
        #endregion

        /// <summary>
        /// Appends to the list for Code, creating it on first use; the same document added twice
        /// appears twice.
        /// </summary>
        internal void AddIngredient(ODocument Ingredient,string Code)
        {
            if (_ingredients == null) _ingredients = new Dictionary<string, List<ODocument>>();
            if(_ingredients.ContainsKey(Code))
            {
                _ingredients[Code].Add(Ingredient);
            }
            else
                _ingredients.Add(Code, new List<ODocument>() { Ingredient });
        }
    }
}
