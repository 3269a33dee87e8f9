/*
 * Checks both lookup extensions on an interface that nothing registers: Resolve throws and
 * ResolveOrDefault returns null.
 */
using System;
using WelleRo.Utilities;
using Xunit;

namespace Tests.WelleRo
{
    public class ObjectExtensionsTests
    {
        private interface INeverRegistered
        {
        }

        [Fact]
        public void Resolve_throws_and_ResolveOrDefault_gives_null_for_an_unregistered_type()
        {
            Assert.ThrowsAny<Exception>(() => this.Resolve<INeverRegistered>());
            Assert.Null(this.ResolveOrDefault<INeverRegistered>());
        }
    }
}
