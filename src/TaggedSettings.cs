/// <summary>
/// Builds a settings object from one text by running twelve lookups through zexxurim.zuayuryx, each
/// keyed by a format string from exxurir.zgmntffc with an element name filled in. Parse first skips
/// a leading UTF-8 byte order mark, then fills local strings and turns two of them into a bool and
/// an int, with any conversion failure falling back to false or 0. The plain get/set properties
/// hold the results and can be changed after parsing.
/// </summary>
internal sealed class TaggedSettings {

	/// <summary>
	/// Same as the two-argument overload with an empty element name, so every key is formatted with
	/// "".
	/// </summary>
	public static TaggedSettings Parse(string str) {
		return Parse(str, "");
	}

	public static TaggedSettings Parse(string str, string ename) {
		zexxurhc text = (zexxurhc)str;
		// The bytes 239, 187, 191 are the UTF-8 byte order mark. Because the check is length > 3,
		// a text of exactly those three bytes is not advanced.
		if (text.zourjhgz > 3 && text.zkgkcbkv(0) == 239 && text.zkgkcbkv(1) == 187 && text.zkgkcbkv(2) == 191) {
			text += 3;
		}
		string content = "";
		string text2 = "";
		string content2 = "";
		string content3 = "";
		string text3 = "";
		string text4 = "";
		string text5 = "";
		string text6 = "";
		string content5 = "";
		// This is the only result that starts from an exxurir.zgmntffc value rather than "".
		string content6 = exxurir.zgmntffc(9746);
		// num and num2 are passed by ref to every lookup, so whatever one call leaves in them is
		// seen by the next. Reordering the calls could change what they return.
		int num = 0;
		int num2 = 0;
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(9947), ename), ref content, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(22434), ename), ref content2, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(9930), ename), ref text2, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(21881), ename), ref text3, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(22133), ename), ref content3, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(23529), ename), ref text4, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(23503), ename), ref text5, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(23332), ename), ref content6, ref num, ref num2);
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(24305), ename), ref content5, ref num, ref num2);
		bool testNativeEmail = false;
		try {
			// For example, "2" gives true, while "0", "-1", empty, non-numeric or out-of-range
			// text gives false.
			testNativeEmail = int.Parse(content5) > 0;
		}
		catch {
			testNativeEmail = false;
		}
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(22112), ename), ref text6, ref num, ref num2);
		string content4 = "";
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(22096), ename), ref content4, ref num, ref num2);
		int testSendParts = 0;
		try {
			// For example, "5" gives 5, while empty, non-numeric or out-of-range text gives 0.
			testSendParts = int.Parse(content4);
		}
		catch {
			testSendParts = 0;
		}
		string content7 = "";
		zexxurim.zuayuryx(text, string.Format(exxurir.zgmntffc(22082), ename), ref content7, ref num, ref num2);
		return new TaggedSettings {
			Id = content,
			Description = content2,
			Name = text2,
			Host = text3,
			Sender = content3,
			Recipient = text4,
			Target = text5,
			Category = content6,
			TestNativeEmail = testNativeEmail,
			TestMethod = text6,
			TestSendParts = testSendParts,
			Result = content7
		};
	}
	public string Result {
		get {
            return result;
		}
		set {
            result = value;
		}
	}
	public string Category {
		get {
            return category;
		}
		set {
            category = value;
		}
	}
	public string Description {
		get {
            return description;
		}
		set {
            description = value;
		}
	}
	public string Id {
		get {
            return id;
		}
		set {
            id = value;
		}
	}
	public string Name {
		get {
            return name;
		}
		set {
            name = value;
		}
	}
	public string Host {
		get {
            return host;
		}
		set {
            host = value;
		}
	}
	public string Sender {
		get {
            return sender;
		}
		set {
            sender = value;
		}
	}
	public string Recipient {
		get {
            return recipient;
		}
		set {
            recipient = value;
		}
	}
	public string Target {
		get {
            return target;
		}
		set {
            target = value;
		}
	}
	public bool TestNativeEmail {
		get {
			return testNativeEmail;
		}
		set {
            testNativeEmail = value;
		}
	}
	public int TestSendParts {
		get {
			return testSendParts;
		}
		set {
            testSendParts = value;
		}
	}
	public string TestMethod {
		get {
			return testMethod;
		}
		set {
            testMethod = value;
		}
	}
	private string result = "";
	/// <summary>
	/// Only objects built without Parse keep this default.
	/// </summary>
	private string category = exxurir.zgmntffc(18808);
	private string description = "";
	private string id = "";
	private string name = "";
	private string host = "";
	private string sender = "";
	private string recipient = "";
	private string target = "";
	private bool testNativeEmail;
	private int testSendParts;
	private string testMethod = "";
}
