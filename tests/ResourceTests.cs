using System;
using System.Collections.Generic;
using Xunit;

namespace MiriTro.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.Equal(80, ResourceMonitor.CpuPercent(10, 100, 30, 200));
        }
    }
}
