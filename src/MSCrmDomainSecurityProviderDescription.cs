/*
 * Holds the CRM connection settings read from JSON and turns them into an
 * MSCrmDomainSecurityProvider through OnCreateDomainSecurityProvider. Password passes through a
 * function the caller supplies. Decrypt rewrites it on this instance, while GetSecureCopy leaves
 * this instance unchanged and returns a new description with the transformed password and the
 * other settings copied as they are.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace Pulse.MSCrm
{
	[DisplayName("Microsoft Dynamics CRM")]
	public class MSCrmDomainSecurityProviderDescription : DomainSecurityProviderDescription
	{
		public MSCrmDomainSecurityProviderDescription() : base(true) { }

		/// <summary>
		/// Whether this URL matches the online pattern decides how the provider authenticates and
		/// whether Live IDs are searched.
		/// </summary>
		[Description("The URL of the CRM Organization service. Examples: http://[mycrm]/[myorg]/XRMServices/2011/Organization.svc (On Premise) https://[myorg].api.crm.dynamics.com/XRMServices/2011/Organization.svc (Online)")]
		[DisplayName("Organization Service Url")]
		[JsonProperty("organizationServiceUrl", Required = Required.Always)]
		public string OrganizationServiceUrl
		{
			get;
			set;
		}

		[Description("The user account for reading data from CRM.")]
		[DisplayName("User Name")]
		[JsonProperty("userName", Required = Required.Always)]
		public string UserName
		{
			get;
			set;
		}

		[Description("The password of the user account for reading data from CRM.")]
		[PasswordPropertyText(true)]
		[JsonProperty("password", Required = Required.Always)]
		public string Password
		{
			get;
			set;
		}

		/// <summary>
		/// Required.Default lets the JSON omit domain, which leaves it null; the online path never
		/// reads it.
		/// </summary>
		[Description("The fully qualified domain name of the user account. Leave blank if using CRM Online.")]
		[JsonProperty("domain", Required = Required.Default)]
		public string Domain
		{
			get;
			set;
		}

		#region DomainSecurityProviderDescription methods

		/// <summary>
		/// Overwrites Password in place, so a second call applies the function again to the already
		/// transformed value.
		/// </summary>
		public override void Decrypt(Func<string, string> hash)
		{
			Password = hash.Invoke(Password);
		}

		public override DomainSecurityProviderDescription GetSecureCopy(Func<string, string> hash)
		{
			return new MSCrmDomainSecurityProviderDescription()
			{
				Id = Id,
				Name = Name,
				OrganizationServiceUrl = OrganizationServiceUrl,
				UserName = UserName,
				Password = hash.Invoke(Password),
				Domain = Domain
			};
		}

		#endregion

		#region DomainSecurityProviderDescription abstract method implementations

		protected override DomainSecurityProvider OnCreateDomainSecurityProvider()
		{
			return new MSCrmDomainSecurityProvider(Id, Name, OrganizationServiceUrl, UserName, Password, Domain);
		}

		#endregion
	}
}
