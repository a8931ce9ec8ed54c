using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace M_Agents.Tests
{
    [Collection("Program")]
    public class CloudTests
    {
        private readonly ProgramFixture f;

        public CloudTests(ProgramFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void Registration_KeepsClientIpPortAndPageUI()
        {
            string ui = (string)f.Field("PageUI");
            Assert.Contains("Furnace_Temperature", ui);
            Assert.False(string.IsNullOrEmpty((string)f.Field("ClientIP")));
            using (Page page = f.Page())
            {
                page.Send("HeartBeat", null);
                page.Next(s => s == "echo:");
            }
        }
    }
}
