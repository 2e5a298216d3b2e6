/*
 * Reads templates embedded in the executing assembly; the presentation template's resource name is
 * this class's namespace followed by .template.pptx.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace JalleRio.template
{
	public class TemplateManager
	{
		/// <summary>
		/// Returns null when no resource of that name is embedded; the caller owns the stream and
		/// must dispose it.
		/// </summary>
		public static Stream LoadPowerpointTemplate()
		{
			return TemplateManager.LoadTemplate(typeof(TemplateManager).Namespace + ".template.pptx");
		}

		private static Stream LoadTemplate(string resource)
		{
			return Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
		}

		/// <summary>
		/// Decompresses a GZip resource and returns its text; disposing the reader also closes the
		/// gzip and resource streams.
		/// </summary>
		private static string LoadZippedTemplate(string resourceName)
		{
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			string result = null;
			StreamReader streamReader = null;
			try
			{
				streamReader = new StreamReader(new GZipStream(executingAssembly.GetManifestResourceStream(resourceName), CompressionMode.Decompress));
				result = streamReader.ReadToEnd();
			}
			finally
			{
				if (streamReader != null)
				{
					streamReader.Dispose();
				}
			}
			return result;
		}
	}
}
