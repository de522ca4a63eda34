using Xunit;

namespace Priredor.Tests {
    // The checks the sign-in, register and reset forms make before anything is sent (Connection.Authenticate, ResetPassword).
    public class AccountPolicyTests {
        [Fact]
        public void Email_is_normalised_and_checked_as_the_forms_send_it() {
            Assert.Equal("ann@example.com", AccountPolicy.NormalizeEmail("  Ann@Example.COM "));
            Assert.True(AccountPolicy.ValidEmail("ann@example.com"));
            Assert.False(AccountPolicy.ValidEmail("ann@example"));
            Assert.False(AccountPolicy.ValidEmail("ann example@example.com"));
            Assert.False(AccountPolicy.ValidEmail("安@example.com"));
        }

        [Fact]
        public void Password_counts_text_elements_and_caps_utf8_bytes() {
            Assert.False(AccountPolicy.ValidPassword("1234567"));
            Assert.True(AccountPolicy.ValidPassword("12345678"));
            // Seven emoji are fourteen UTF-16 characters but seven text elements; eight pass.
            Assert.False(AccountPolicy.ValidPassword(string.Concat(System.Linq.Enumerable.Repeat("\U0001F600", 7))));
            Assert.True(AccountPolicy.ValidPassword(string.Concat(System.Linq.Enumerable.Repeat("\U0001F600", 8))));
            Assert.True(AccountPolicy.ValidPassword(new string('x', 128)));
            Assert.False(AccountPolicy.ValidPassword(new string('x', 129)));
        }
    }
}
