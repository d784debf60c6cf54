/*
 * Reads the embedded third-party notices HTML the same way: open the manifest stream, throw if it
 * is absent, and return the full decoded text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace PhotonNativeClientStaticResource
{
    public static class ThirdPartyNotice
    {
        public static string GetHtmlContent()
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("PhotonNativeClientStaticResource.Resources.third_party_notices.html"))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "Unable to read resource PhotonNativeClientStaticResource.Resources.third_party_notices.html");
                }

                // Encoding.Default is only the fallback here, because a byte order mark at the
                // start of the resource still decides the decoding.
                using (StreamReader streamReader = new StreamReader(stream, Encoding.Default))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }
}
