using System;
using System.Resources;

namespace DotNetSpy
{
	/// <summary>
	/// The add-in's texts, from its embedded Strings resources.
	/// </summary>
	internal class StringResource
	{
		private static readonly ResourceManager resources =
			new ResourceManager("DotNetSpy.Strings", typeof(StringResource).Assembly);

		internal static string GetString(string name)
		{
			return resources.GetString(name);
		}
	}
}
