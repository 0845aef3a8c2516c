using Microsoft.Exchange.WebServices.Data;

namespace BranoVio.Infrastructure.Config
{
    /// <summary>
    /// Holds the credentials for EWS access
    /// </summary>
    public class EwsSettings
    {
        public EwsSettings()
        {
            // All strings start empty rather than null, so a default instance compares equal to
            // another default and ExchangeVersion takes the enum's default.
            EncryptedPassword = Password = Url = User = "";
        }

        /// <summary>
        /// Used to build the credentials
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Used to build the credentials
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Used to build the credentials
        /// </summary>
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Url to your exchange server
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Select your exchange version
        /// </summary>
        public ExchangeVersion ExchangeVersion { get; set; }

        /// <summary>
        /// Both the plain and the encrypted password take part in equality, so two settings that
        /// differ only in encryption state are not equal.
        /// </summary>
        private bool Equals(EwsSettings other)
        {
            return string.Equals(User, other.User) && string.Equals(Password, other.Password) &&
                   string.Equals(EncryptedPassword, other.EncryptedPassword) && string.Equals(Url, other.Url) &&
                   ExchangeVersion == other.ExchangeVersion;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type match is required, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((EwsSettings) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (User != null ? User.GetHashCode() : 0);
                // Multiplying by 397 mixes the fields in order. Unchecked lets the product wrap on
                // overflow instead of throwing.
                hashCode = (hashCode*397) ^ (Password != null ? Password.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (EncryptedPassword != null ? EncryptedPassword.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Url != null ? Url.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (int) ExchangeVersion;
                return hashCode;
            }
        }
    }
}
