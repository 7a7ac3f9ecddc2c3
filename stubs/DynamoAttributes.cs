// Stand-in for Dynamo's node attributes (Autodesk.DesignScript.Runtime). Dynamo is the host
// program that loads this library and is served by no registry here: this file holds the two
// attributes the library is marked with, and nothing else.
using System;

namespace Autodesk.DesignScript.Runtime
{
    /// <summary>
    /// Shows or hides a member in Dynamo's node library.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public bool Visible { get; }

        public IsVisibleInDynamoLibraryAttribute(bool Visible)
        {
            this.Visible = Visible;
        }
    }

    /// <summary>
    /// Names the outputs of a node that returns a dictionary.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class MultiReturnAttribute : Attribute
    {
        public string[] ReturnKeys { get; }

        public MultiReturnAttribute(params string[] ReturnKeys)
        {
            this.ReturnKeys = ReturnKeys;
        }
    }
}
