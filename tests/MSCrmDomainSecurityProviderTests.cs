/*
 * Checks how the CRM provider's settings JSON becomes a description, a secure copy and a provider.
 * Deserializing with Json.NET must fill every setting, fail without a password and leave a missing
 * domain null. GetSecureCopy must pass only the password through the given function, and Decrypt
 * must run it back. Validate must fail when no server answers at the organization service URL.
 */
using Newtonsoft.Json;
using Pulse.MSCrm;
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Pulse.MSCrm.Tests
{
	public class MSCrmDomainSecurityProviderTests
	{
		/// <summary>
		/// Gives all four settings, including the optional domain, so each test that reuses it can
		/// check every field.
		/// </summary>
		private const string Settings = "{\"organizationServiceUrl\": \"http://crm/org/XRMServices/2011/Organization.svc\", \"userName\": \"reader\", \"password\": \"secret\", \"domain\": \"CORP\"}";

		[Fact]
		public void SettingsJsonCreatesProviderWithTheSettings()
		{
			var description = JsonConvert.DeserializeObject<MSCrmDomainSecurityProviderDescription>(Settings);
			var provider = Assert.IsType<MSCrmDomainSecurityProvider>(description.CreateDomainSecurityProvider());

			Assert.Equal("http://crm/org/XRMServices/2011/Organization.svc", provider.OrganizationServiceUrl);
			Assert.Equal("reader", provider.UserName);
			Assert.Equal("secret", provider.Password);
			Assert.Equal("CORP", provider.Domain);
		}

		[Fact]
		public void SettingsJsonNeedsPasswordButNotDomain()
		{
			// A missing password must stop deserialization with a JsonSerializationException, not
			// yield a description whose password is null.
			Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<MSCrmDomainSecurityProviderDescription>(
				"{\"organizationServiceUrl\": \"http://crm/org/XRMServices/2011/Organization.svc\", \"userName\": \"reader\"}"));

			var description = JsonConvert.DeserializeObject<MSCrmDomainSecurityProviderDescription>(
				"{\"organizationServiceUrl\": \"http://crm/org/XRMServices/2011/Organization.svc\", \"userName\": \"reader\", \"password\": \"secret\"}");
			Assert.Null(description.Domain);
		}

		[Fact]
		public void SecureCopyHashesOnlyPasswordAndDecryptReplacesIt()
		{
			var description = JsonConvert.DeserializeObject<MSCrmDomainSecurityProviderDescription>(Settings);
			description.Name = "CRM";

			// The prefix "***" makes the copy's password "***secret". Decrypt's Substring(3) then
			// drops those 3 characters and gives back "secret".
			var copy = Assert.IsType<MSCrmDomainSecurityProviderDescription>(description.GetSecureCopy(p => "***" + p));
			Assert.Equal("***secret", copy.Password);
			Assert.Equal("secret", description.Password);
			Assert.Equal("CRM", copy.Name);
			Assert.Equal(description.OrganizationServiceUrl, copy.OrganizationServiceUrl);
			Assert.Equal("reader", copy.UserName);
			Assert.Equal("CORP", copy.Domain);

			copy.Decrypt(p => p.Substring(3));
			Assert.Equal("secret", copy.Password);
		}

		[Fact]
		public void ValidateThrowsWhenNoCrmAnswers()
		{
			// Binding to port 0 makes the system pick a free loopback port. Stopping the listener
			// right away leaves that port with nothing listening, so the connection should be
			// refused.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();

			var description = JsonConvert.DeserializeObject<MSCrmDomainSecurityProviderDescription>(Settings);
			description.OrganizationServiceUrl = "http://localhost:" + port + "/org/XRMServices/2011/Organization.svc";

			// ThrowsAny accepts any exception type, so this checks only that Validate fails, not
			// how it fails.
			Assert.ThrowsAny<Exception>(() => description.CreateDomainSecurityProvider().Validate());
		}
	}
}
