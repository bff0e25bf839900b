using System;
using Talritia;
using Xunit;

namespace Talritia.PlnEditor.Tests
{
    [Collection("engine")]
    public class LicenceTests
    {
        [Fact]
        public void constructing_the_engine_loads_the_stand_in_and_is_refused_its_licence()
        {
            string home = Environment.GetEnvironmentVariable("PROTEAX_DESKTOP_5_HOME");
            Exception e = Assert.ThrowsAny<Exception>(() => new ProteaxDesktop());
            Assert.Equal("The licence file '" + home + "/proteax_desktop.license' is refused: " +
                         "this engine stand-in accepts no licence.", e.Message);
        }
    }
}
