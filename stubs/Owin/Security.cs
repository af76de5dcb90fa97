// Stands in for Microsoft.Owin.Security: the request's authentication manager, the authentication ticket and its protection with the machine key.
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Security;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// The real IAuthenticationManager in Microsoft.Owin.Security also declares SignIn, SignOut,
    /// Challenge and Authenticate; this stub has only User.
    /// </summary>
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
    }

    // Under System.Web the request user is HttpContext.User.
    internal sealed class AuthenticationManager : IAuthenticationManager
    {
        private readonly HttpContext _context;

        public AuthenticationManager(HttpContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            get
            {
                var user = _context.User;
                return user == null ? null : user as ClaimsPrincipal ?? new ClaimsPrincipal(user);
            }
            set { _context.User = value; }
        }
    }

    /// <summary>
    /// Microsoft.Owin.Security builds a ticket from an identity and an AuthenticationProperties,
    /// whose IssuedUtc and ExpiresUtc are nullable. This stub takes both times directly in its
    /// constructor, so neither can be left unset.
    /// </summary>
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, DateTimeOffset issuedUtc, DateTimeOffset expiresUtc)
        {
            Identity = identity;
            IssuedUtc = issuedUtc;
            ExpiresUtc = expiresUtc;
        }

        public ClaimsIdentity Identity { get; }
        public DateTimeOffset IssuedUtc { get; }
        public DateTimeOffset ExpiresUtc { get; }
    }

    // Turns a ticket into an opaque URL-safe token and back; tokens are encrypted and signed with the site's machine key.
    internal static class TicketProtector
    {
        private const int FormatVersion = 1;
        private static readonly string[] Purposes = { "Microsoft.Owin.Security.OAuth", "Access_Token", "v1" };

        public static string Protect(AuthenticationTicket ticket)
        {
            using (var buffer = new MemoryStream())
            {
                using (var writer = new BinaryWriter(buffer))
                {
                    var identity = ticket.Identity;
                    writer.Write(FormatVersion);
                    writer.Write(identity.AuthenticationType ?? "");
                    writer.Write(identity.NameClaimType);
                    writer.Write(identity.RoleClaimType);
                    writer.Write(ticket.IssuedUtc.UtcTicks);
                    writer.Write(ticket.ExpiresUtc.UtcTicks);
                    writer.Write(identity.Claims.Count());
                    foreach (var claim in identity.Claims)
                    {
                        writer.Write(claim.Type);
                        writer.Write(claim.Value);
                        writer.Write(claim.ValueType);
                        writer.Write(claim.Issuer);
                        writer.Write(claim.OriginalIssuer);
                    }
                }
                var protectedBytes = MachineKey.Protect(buffer.ToArray(), Purposes);
                return Convert.ToBase64String(protectedBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        // Returns null for a token that was not made by this site or cannot be read (Mono's Unprotect may throw for those).
        public static AuthenticationTicket Unprotect(string token)
        {
            try
            {
                var text = token.Replace('-', '+').Replace('_', '/');
                text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
                var bytes = MachineKey.Unprotect(Convert.FromBase64String(text), Purposes);
                if (bytes == null)
                {
                    return null;
                }
                using (var reader = new BinaryReader(new MemoryStream(bytes)))
                {
                    if (reader.ReadInt32() != FormatVersion)
                    {
                        return null;
                    }
                    var authenticationType = reader.ReadString();
                    var nameClaimType = reader.ReadString();
                    var roleClaimType = reader.ReadString();
                    var issued = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                    var expires = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                    var identity = new ClaimsIdentity(authenticationType, nameClaimType, roleClaimType);
                    var count = reader.ReadInt32();
                    for (var i = 0; i < count; i++)
                    {
                        identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
                    }
                    return new AuthenticationTicket(identity, issued, expires);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
