using System;
using Telrevex;
using Xunit;

namespace Program.Tests.Telrevex
{
    public class SingletonTests
    {
        [Fact]
        public void OnlyTheFirstCallerOfANameIsFirst()
        {
            string name = "TvsuTest" + Guid.NewGuid().ToString("N");

            Assert.True(Singleton.AmIFirst(name));
            Assert.False(Singleton.AmIFirst(name));
        }
    }
}
