using System;
using System.Reflection;

namespace quatevio.Plugin.Internal
{
	// This is an easy way to check if an assembly is strong named by Quatevio.
	// We do not check for the valid signature !
	public static class AssemblySignatureCheck
	{
		/// <summary>
		/// Compares the public key token only. The signature itself is not verified.
		/// </summary>
		public static bool AssemblyHasCorporateStrongName(Assembly assembly)
		{
			if (assembly == null) throw new ArgumentNullException(nameof(assembly));

			var correctToken = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

			var assemblyToken = assembly.GetName().GetPublicKeyToken();

			// compare all bytes in both arrays if valid
			if (assemblyToken != null && correctToken.Length.Equals(assemblyToken.Length))
			{
				// All bytes must be equal in order.
				for (int i = 0; i < correctToken.Length; i++)
					if (!correctToken[i].Equals(assemblyToken[i]))
						return false;

				return true;
			}

			return false;
		}
	}
}
