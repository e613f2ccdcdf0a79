/*
 * Looks up strings by key in an embedded resource set that is loaded once, on first use, into a
 * static instance. A lookup that throws yields an empty string, and a missing key yields a marker
 * text that names the key. The overload with parameters passes the text to string.Format.
 */
using System;
using System.Text;
using System.Resources;
using System.Reflection;

namespace Quest.DatabaseReader.SqlServer.PL
{
	public class Resources
	{
		private ResourceSet m_resSet;

		private static Resources s_resourceHelper;

		private Resources(Assembly assembly, string resourceName)
		{
			m_resSet = new ResourceSet(assembly.GetManifestResourceStream(resourceName));
		}

		/// <summary>
		/// The second argument makes the lookup ignore case. Only a null result, not an exception,
		/// produces the marker text.
		/// </summary>
		private string getResString(String key)
		{
			string str = String.Empty;
			try
			{
				str = m_resSet.GetString(key, true);
			}
			catch (Exception)
			{
				
			}

			if (str == null)
				str = "!!! -- Variable '" + key + "' does not exist in the resource file -- !!!";

			return str;
		}

		public static string GetString(String key)
		{
			return Resource.getResString(key);
		}

		public static string GetString(String key, params object[] param)
		{
			return string.Format(GetString(key), param);
		}


		private static Resources Resource
		{
			get
			{
				if (s_resourceHelper == null)
				{
					Assembly assem = Assembly.GetExecutingAssembly();
					s_resourceHelper = new Resources(assem, NameOfResource);
				}
				return s_resourceHelper;
			}
		}

		/// <summary>
		/// The resource name is built from the namespace string below plus
		/// ".Resource.Strings.resources".
		/// </summary>
		private static string NameOfResource
		{
            get { return DefaultNamespace + ".Resource.Strings.resources"; }
		}

		private static string DefaultNamespace
		{
			get { return "Quest.DatabaseReader.SqlServer.PL"; }
		}
	}
}
