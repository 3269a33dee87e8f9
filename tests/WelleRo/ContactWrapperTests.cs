/*
 * Registers Information and WindowsInformation in the global locator and starts a LocalHttpServer
 * that records the request body and the optional_email_address header. ContactWrapper then posts a
 * bug report with one attachment to that server. The assertions look for each form field and the
 * file in the multipart body, and for the address in the header.
 */
using System.Collections.Generic;
using System.IO;
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.WebAPIs;
using WelleRo.WindowsUtils;
using Xunit;

namespace Tests.WelleRo
{
    public class ContactWrapperTests
    {
        [Fact]
        public void The_contact_form_posts_its_fields_and_files()
        {
            ServiceLocator.Default.RegisterInstance<IInformation>(new Information());
            ServiceLocator.Default.RegisterInstance<IWindowsInformation>(new WindowsInformation());
            // A temporary file with known text is the attachment, so both its name and its content
            // can be found in the body.
            var logPath = Path.GetTempFileName();
            File.WriteAllText(logPath, "log line");
            string posted = null, emailHeader = null;
            using (var server = new LocalHttpServer((request, body) => { posted = body; emailHeader = request.Headers["optional_email_address"]; return "ok"; }))
            {
                var contact = new ContactWrapper();
                contact.Initialize("user-1", "me@example.com", "It broke",
                    new Dictionary<string, IEnumerable<string>> { { "attachment", new[] { logPath } } }, ContactTypes.Bug, server.Url);
                contact.PushToApi();
            }

            Assert.Contains("name=\"type\"\r\n\r\nbug\r\n", posted);
            Assert.Contains("name=\"userid\"\r\n\r\nuser-1\r\n", posted);
            Assert.Contains("name=\"message\"\r\n\r\nIt broke\r\n", posted);
            Assert.Contains($"name=\"attachment\"; filename=\"{Path.GetFileName(logPath)}\"", posted);
            Assert.Contains("log line", posted);
            Assert.Equal("me@example.com", emailHeader);
        }
    }
}
