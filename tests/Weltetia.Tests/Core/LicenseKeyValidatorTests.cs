/*
 * Checks that the key validator refuses bad input: text not in key form may throw any exception,
 * while a key in the grouped format must fail with InvalidKeyException. Each validator gets a new
 * GUID and is disposed after use.
 */
using System;
using Weltetia.Licensing.Validator;
using Xunit;

namespace Weltetia.Tests.Core
{
    public class LicenseKeyValidatorTests
    {
        [Fact]
        public void MalformedKeyIsRefused()
        {
            using (var validator = new clsValidator(Guid.NewGuid()))
            {
                Assert.ThrowsAny<Exception>(() => validator.ValidateKey("not a key!"));
            }
        }

        [Fact]
        public void WellFormedButForgedKeyIsRefused()
        {
            using (var validator = new clsValidator(Guid.NewGuid()))
            {
                Assert.Throws<InvalidKeyException>(() => validator.ValidateKey("ABCDE-FGHJK-LMNPR-STVWX-YZ012-34567"));
            }
        }
    }
}
