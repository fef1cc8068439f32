/*
 * Wraps a file path that could be opened when it was checked, and posts that file as one field of
 * a multipart form. The file is reopened on each post.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.ProductInstaller
{
    /// <summary>
    /// A file posted to a device's web page as an HTML form's file field.
    /// </summary>
    public class HtmlUploadFile
    {
        private readonly string _path;

        private HtmlUploadFile(string path)
        {
            _path = path;
        }

        public static bool TryOpenFile(string path, out HtmlUploadFile file)
        {
            try
            {
                // The file is opened and closed at once only to test that it can be read. The
                // result holds for that moment only; PostAsync opens the file again.
                using (File.OpenRead(path)) { }
                file = new HtmlUploadFile(path);
                return true;
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
            catch (System.ArgumentException) { }
            // Only the three caught exception types give false; any other exception passes to the
            // caller.
            file = null;
            return false;
        }

        public async Task<HttpResponseMessage> PostAsync(HttpClient http, string url, string fieldName, CancellationToken cancellationToken)
        {
            // Because the post is awaited inside the using blocks, the stream and form content are
            // disposed only after the response arrives.
            using (var stream = File.OpenRead(_path))
            using (var content = new MultipartFormDataContent())
            {
                // The form sends just the path's file name, not its folder.
                content.Add(new StreamContent(stream), fieldName, Path.GetFileName(_path));
                return await http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
