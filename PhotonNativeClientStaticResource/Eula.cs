/*
 * Reads an HTML document embedded in this assembly as a manifest resource and returns its whole
 * text, throwing rather than returning null when the resource is absent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace PhotonNativeClientStaticResource
{
    public static class Eula
    {
        public static string GetHtmlContent()
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("PhotonNativeClientStaticResource.Resources.EULA.html"))
            {
                // GetManifestResourceStream yields null for an unknown name, so a misspelt
                // resource name surfaces here as an exception.
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "Unable to read resource PhotonNativeClientStaticResource.Resources.EULA.html");
                }

                using (StreamReader streamReader = new StreamReader(stream, Encoding.Default))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }
}
