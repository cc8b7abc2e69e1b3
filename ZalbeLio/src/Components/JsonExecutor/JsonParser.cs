/*
 * Turns a URL fragment holding a JSON call description into a reflective call on a JsonExecuter
 * instance, and can send the return value back into the page through a script callback.
 * HandleFragment strips a leading hash and URL-decodes the text. ParseAndExecuteJson then reads
 * the "func", "params" and "callback" members and matches public methods of the executer by name,
 * ignoring case. It binds their parameters by name and invokes the candidate that binds the most
 * arguments. GetJsFunction builds the callback, which forwards a result to the page function
 * clientEventDispatcher. The Executer field is set once in the constructor.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Web;
using ZalbeLio.Components.MCWebBrowser;
using ZalbeLio.Helpers;
using Newtonsoft.Json.Linq;

#endregion

namespace ZalbeLio.Components.JsonExecutor
{
    /// <summary>
    /// Class to parse and execute the json string from the URL
    /// </summary>
    public class JsonParser
    {
        /// <summary>
        /// Object whose public methods are the call targets; they are looked up on its runtime
        /// type, so methods of a derived type count as well.
        /// </summary>
        public readonly JsonExecuter Executer;

        /// <summary>
        /// Creates a instance of the <see cref="JsonParser"/> 
        /// </summary>
        /// <param name="aExecuter">Executer to set</param>
        public JsonParser(JsonExecuter aExecuter)
        {
            Executer = aExecuter;
        }

        /// <summary>
        /// If the url delivers a Json string with function calls, this will execute the function from Executer
        /// </summary>
        /// <param name="aFragment">Json string</param>
        /// <param name="document">WebBrowser to execute script with callback</param>
        public void HandleFragment(string aFragment, MCWebBrowserGecko document)
        {
            if (!string.IsNullOrEmpty(aFragment))
            {
                // Only one leading hash is removed, so "#%7B...%7D" becomes "%7B...%7D" before
                // decoding.
                if (aFragment.StartsWith("#"))
                    aFragment = aFragment.Substring(1);
                // Decoding turns escapes such as %7B and %22 back into braces and quotes so
                // JToken.Parse receives plain JSON; a parse error there is not caught in this
                // class and reaches the caller.
                aFragment = HttpUtility.UrlDecode(aFragment);
                ParseAndExecuteJson(aFragment, document);
            }
        }

        ///<summary>
        /// Gets a  <see cref="MCWebBrowserGecko.InvokeScript" /> func with callbackparams
        /// </summary>
        /// <param name="callBackFunctionName">Function to call</param>
        /// <param name="documentScope"></param>
        /// <returns>A <see cref="MCWebBrowserGecko.InvokeScript" /> Func function</returns>
        public BrowserCallBackDelegate GetJsFunction(string callBackFunctionName, MCWebBrowserGecko documentScope)
        {
            // The returned delegate captures callBackFunctionName and documentScope; a caller may
            // pass another browser as the second argument, and null falls back to the captured
            // one.
            return (resultObject, aDocumentToCall) =>
                {
                    if (aDocumentToCall == null)
                        aDocumentToCall = documentScope;
                    try
                    {
                        // The callback name and the result are passed as the two arguments of
                        // clientEventDispatcher, so one page function receives every callback and
                        // routes it by name.
                        return aDocumentToCall.InvokeScript("clientEventDispatcher", new[] {callBackFunctionName, resultObject});
                    }
                    catch (Exception ex)
                    {
                        // Script errors are only traced and null is returned, so a failed call
                        // looks the same as a script that returned nothing.
                        Debug.WriteLine(ex.Message);
                        return null;
                    }
                };
        }

        /// <summary>
        /// Parses a json string and executes it
        /// </summary>
        /// <param name="aJsonString">The json string</param>
        /// <param name="document">WebBrowser to execute script with callback</param>
        public void ParseAndExecuteJson(string aJsonString, MCWebBrowserGecko document)
        {
            var token = JToken.Parse(aJsonString);
            // JSON without a "func" member does nothing at all.
            if (token["func"] != null)
            {
                // GetMethods returns every public method, inherited ones included, so all
                // overloads and inherited members whose name matches become candidates.
                var methods = Executer.GetType().GetMethods();
                var possibleMethods = new List<JsonCallFunction>();
                // Becomes true once any name-matched method binds all of its parameters; it only
                // decides whether the debug message at the end is written.
                var isParamCountOk = false;
                BrowserCallBackDelegate callBackDelegate = null;
                foreach (var m in methods)
                {
                    if (m.Name.Equals(token["func"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The callback is built at the first name match and shared by all
                        // overloads; it stays null when "callback" is missing or empty or no
                        // browser is given.
                        if (callBackDelegate == null && token["callback"] != null && !string.IsNullOrEmpty(token["callback"].ToString()) && document != null)
                        {
                            callBackDelegate = GetJsFunction(token["callback"].ToString(), document);
                        }

                        var parameterInfos = m.GetParameters();
                        var paramList = new List<object>();

                        var hasCallBackDelegate = false;
                        foreach (var p in parameterInfos)
                        {
                            // A parameter named callbackDelegate, in any case, receives the
                            // callback itself, which may be null, so the method can report results
                            // on its own, also later.
                            if (p.Name.Equals("callbackDelegate", StringComparison.InvariantCultureIgnoreCase))
                            {
                                hasCallBackDelegate = true;
                                paramList.Add(callBackDelegate);
                                continue;
                            }
                            // Each other parameter is bound to the "params" property of the same
                            // name, ignoring case; every child is cast to JProperty, so "params"
                            // must be a JSON object, and a missing one counts as empty.
                            foreach (var o in token["params"] ?? new JObject())
                            {
                                var prop = (JProperty) o;
                                if (prop.Name.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Values are always passed as strings, so a parameter of
                                    // another type makes Invoke fail; nested objects or arrays
                                    // arrive as their JSON text.
                                    paramList.Add(prop.Value.ToString());
                                    break;
                                }
                            }
                        }
                        // A method is a candidate only when every parameter was bound; Foo(a, b)
                        // with params {"a":1} binds one of two and is dropped, while extra JSON
                        // properties are ignored.
                        if (parameterInfos.Length == paramList.Count)
                        {
                            isParamCountOk = true;
                            var fc = new JsonCallFunction
                                         {
                                             CallBackDelegate = callBackDelegate,
                                             Function = m,
                                             Parameters = paramList.ToArray(),
                                             HasCallBackDelegate = hasCallBackDelegate
                                         };
                            possibleMethods.Add(fc);
                        }
                    }
                }
                // The candidate with the most bound parameters wins, and a tie keeps the first one
                // found because only a strictly larger count replaces it; Open(url) and Open(url,
                // callbackDelegate) both bind, and the second wins with two.
                JsonCallFunction functionToCall = null;
                foreach (var f in possibleMethods)
                {
                    if (functionToCall == null || functionToCall.Parameters == null ||
                        functionToCall.Parameters.Length < f.Parameters.Length)
                        functionToCall = f;
                }
                if (functionToCall != null)
                {
                    try
                    {
                        Debug.WriteLine("CALL: " + functionToCall.Function.Name);
                        var result = functionToCall.Function.Invoke(Executer, functionToCall.Parameters);
                        // When the method did not take the callback itself, its return value is
                        // sent through the callback right after the call, and a void method sends
                        // null.
                        if (!functionToCall.HasCallBackDelegate && functionToCall.CallBackDelegate != null)
                            functionToCall.CallBackDelegate(result, null);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown by the target reach here wrapped by Invoke and are
                        // logged, except for functions whose name contains DisconnectVpn, which
                        // fail silently.
                        if (!functionToCall.Function.Name.Contains("DisconnectVpn"))
                            HelperFunctions.LogException(ex, string.Format("Function called: {0}", functionToCall.Function.Name), false);
                    }
                }
                // Written when no method with the requested name bound all of its parameters,
                // including when the name matched nothing.
                if (methods.Length == 0 || !isParamCountOk)
                    Debug.WriteLine(string.Format("Could not find a Function called {0} WITH PARAMS {1}",
                                                  token["func"], token["params"]));
            }
        }
    }
}
