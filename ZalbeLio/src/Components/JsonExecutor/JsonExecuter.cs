/*
 * Declares an empty executor class and a holder pairing a reflected method with its arguments and
 * an optional callback delegate.
 */
namespace ZalbeLio.Components.JsonExecutor {
	using System.Reflection;

	using Gecko;

	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	using ZalbeLio.Helpers;

	public class JsonExecuter {
		public JsonExecuter() {
		}
	}

	class JsonCallFunction {
		public BrowserCallBackDelegate CallBackDelegate;

		public bool HasCallBackDelegate;

		public MethodInfo Function;

		public object[] Parameters;
	}
}
