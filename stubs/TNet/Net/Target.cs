// Stand-in for the networking library's RFC targets and the RFC/RCC attributes found by reflection.

namespace TNet
{
	/// <summary>
	/// Who receives a remote function call. "Saved" calls are kept by the server and replayed to players joining later.
	/// </summary>

	public enum Target
	{
		All,
		AllSaved,
		Others,
		OthersSaved,
	}

	/// <summary>
	/// Marks a remote function call. [RFC(id)] gives it a byte ID; [RFC("member")] appends "/" and the value of
	/// that field or property of the component to the function's name, so several instances can share a script.
	/// </summary>

	[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
	public sealed class RFCAttribute : System.Attribute
	{
		/// <summary>
		/// Byte ID of the function, 0 if it is called by name.
		/// </summary>

		public int id = 0;

		/// <summary>
		/// Name of the field or property whose value is appended to the function's name.
		/// </summary>

		public string property;

		public RFCAttribute () { }
		public RFCAttribute (int rid) { id = rid; }
		public RFCAttribute (string propertyName) { property = propertyName; }
	}

	/// <summary>
	/// Marks a static remote creation call: GameObject Func (GameObject prefab, ...args). Found by name, or by ID if one is given.
	/// </summary>

	[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
	public sealed class RCCAttribute : System.Attribute
	{
		/// <summary>
		/// ID of the creation call, 0 if it is called by name.
		/// </summary>

		public int id = 0;

		public RCCAttribute () { }
		public RCCAttribute (int rid) { id = rid; }
	}
}
