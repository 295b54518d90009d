// Stand-in for CefSharp's JavaScript binding (part of the CefSharp stand-in): the repository of .NET
// objects that page script binds with CefSharp.BindObjectAsync(name).
namespace CefSharp
{
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder => new BindingOptions();
    }

    public class JavascriptBindingEventArgs : EventArgs
    {
        public JavascriptObjectRepository ObjectRepository { get; }
        public string ObjectName { get; }

        public JavascriptBindingEventArgs(JavascriptObjectRepository objectRepository, string objectName)
        {
            ObjectRepository = objectRepository;
            ObjectName = objectName;
        }
    }

    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public JavascriptBinding.CamelCaseJavascriptNameConverter NameConverter { get; set; }

        public event EventHandler<JavascriptBindingEventArgs> ResolveObject;
        public event EventHandler<JavascriptBindingEventArgs> ObjectBoundInJavascript;

        public void Register(string name, object objectToBind, BindingOptions options = null) => objects[name] = objectToBind;

        /// <summary>
        /// The object registered under name, asking ResolveObject for it first when there is none; null if nobody registers it.
        /// </summary>
        internal object Resolve(string name)
        {
            if (!objects.ContainsKey(name))
            {
                ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, name));
            }
            return objects.GetValueOrDefault(name);
        }

        internal void RaiseObjectBound(string name) => ObjectBoundInJavascript?.Invoke(this, new JavascriptBindingEventArgs(this, name));
    }
}

namespace CefSharp.JavascriptBinding
{
    public class CamelCaseJavascriptNameConverter
    {
        public string ConvertToJavascript(string name) => string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
