/*
 * Tests AsyncHelper's GET calls against a TestHttpServer on a loopback port. The first test checks
 * that both overloads, one taking a URI string and one taking a WebRequest, return the body with
 * IsError false. It then checks that a 404 sets IsError and puts the code in ErrorMessage. The
 * second test downloads an image three times and reads it back from the isolated user store tied
 * to AsyncHelper's assembly.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Security.Policy;
using System.Threading.Tasks;
using TalroZa.SellOut;
using Xunit;

namespace QuavilorSystemManager.Tests
{
    public class AsyncHelperTests
    {
        [Fact]
        public async Task HttpGetAsync_ReturnsTheBodyOrTheError()
        {
            using (TestHttpServer http = new TestHttpServer { Body = "release notes" })
            {
                HttpAsyncResult byUri = await AsyncHelper.Instance.HttpGetAsync(http.Url + "/notes");
                HttpAsyncResult byRequest = await AsyncHelper.Instance.HttpGetAsync(WebRequest.Create(http.Url + "/notes"));
                Assert.False(byUri.IsError);
                Assert.Equal("release notes", byUri.szResponse);
                Assert.False(byRequest.IsError);
                Assert.Equal("release notes", byRequest.szResponse);

                // TestHttpServer answers every path with the same Status, so /missing gets the 404
                // only because Status changed here.
                http.Status = 404;
                HttpAsyncResult missing = await AsyncHelper.Instance.HttpGetAsync(http.Url + "/missing");
                Assert.True(missing.IsError);
                Assert.Contains("404", missing.ErrorMessage);
            }
        }

        [Fact]
        public async Task HttpGetFileAsync_StoresTheImageInTheAssemblysUserStore()
        {
            // The store uses user and assembly scope with AsyncHelper's assembly evidence. The
            // file is read back from it below, so it has to be the store that HttpGetFileAsync
            // writes to.
            Evidence evidence = typeof(AsyncHelper).Assembly.Evidence;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null, evidence, typeof(Url)))
            using (TestHttpServer http = new TestHttpServer { Body = "jpeg bytes" })
            {
                // Removing a file left by an earlier run stops the final read from passing on old
                // content.
                if (store.FileExists("Image/42.jpg")) { store.DeleteFile("Image/42.jpg"); }
                string uri = http.Url + "/image/42";

                // Each download gives its connection back, or the third finds none free.
                for (int i = 0; i < 3; i++) { Assert.Equal("42", await AsyncHelper.Instance.HttpGetFileAsync(uri, "42")); }
                // The server keeps the last request's Authorization header, and the download sends
                // the URI itself there.
                Assert.Equal(uri, http.Authorization);
                using (StreamReader reader = new StreamReader(store.OpenFile("Image/42.jpg", FileMode.Open)))
                {
                    Assert.Equal("jpeg bytes", reader.ReadToEnd());
                }
            }
        }
    }
}
