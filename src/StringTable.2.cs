/*
 * Loads a table of strings from an embedded resource once, on first use, and returns them by
 * integer key. The resource name comes from DecodeResourceName(0). The stream is passed through
 * zpceyths.zvovwjwa and then read as consecutive length-prefixed strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
#pragma warning disable CS8618

internal sealed class StringTable
{
	private delegate string NameDecoder(int key);

	private sealed class Cache
	{
		private static readonly NameDecoder resourceNameDecoder;

		public static readonly Cache Instance;

		private Dictionary<int, string> entries;

		static Cache()
		{
			resourceNameDecoder = DecodeResourceName;
			Instance = new Cache();
		}

		private Cache()
		{
			Stream stream = zpceyths.zvovwjwa(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameDecoder(0)));
			long length = stream.Length;
			BinaryReader binaryReader = new BinaryReader(stream);
			entries = new Dictionary<int, string>();
			while (stream.Position < length)
			{
				// A string's key comes from its starting offset: offset 0 gives (0 + 71) ^ 10665 =
				// 10734.
				entries.Add(((int)stream.Position + 71) ^ 10665, binaryReader.ReadString());
			}
		}

		public string Lookup(int key) => entries[key];
	}

	public static string Get(int key) => Cache.Instance.Lookup(key);

	public static string DecodeResourceName(int key)
	{
		char[] array = "(7/'".ToCharArray();
		int num = array.Length;
		// Characters are visited from the last index down. Each one is XORed with 94 and then with
		// key, so key 0 applies only the 94 step.
		while ((num -= 1) >= 0)
		{
			array[num] = (char)(array[num] ^ 94 ^ key);
		}
		return new string(array);
	}
}
