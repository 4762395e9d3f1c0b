// Stand-in for the CodeTitans.JSon library, which no registry serves here.
// Only the members that TileCreator calls; the parsing is handed on to Newtonsoft.Json.
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        int Length { get; }
        IJSonObject this[int index] { get; }
        IJSonObject this[string name] { get; }
        string StringValue { get; }
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string text)
        {
            return new JSonObject(JToken.Parse(text));
        }

        private class JSonObject : IJSonObject
        {
            private readonly JToken token;

            public JSonObject(JToken token)
            {
                this.token = token;
            }

            public int Length
            {
                get { return ((JArray)token).Count; }
            }

            public IJSonObject this[int index]
            {
                get { return new JSonObject(((JArray)token)[index]); }
            }

            public IJSonObject this[string name]
            {
                get { return new JSonObject(((JObject)token)[name]); }
            }

            public string StringValue
            {
                get { return (string)token; }
            }

            // A string gives its text, an object or array its JSON text.
            public override string ToString()
            {
                return token.Type == JTokenType.String ? (string)token : token.ToString();
            }
        }
    }
}
