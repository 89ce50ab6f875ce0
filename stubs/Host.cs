// Stand-in for the collaboration platform (the host) that loads this plug-in: only the host's types
// and members that the plug-in and the example call, with the stores kept in memory.
using System;
using System.Collections.Generic;

namespace Pulse
{
	public enum AccessLevel
	{
		None,
		Read,
		Write,
		Admin
	}

	public class UserAccount
	{
		public string EmailAddress
		{
			get;
			set;
		}
	}

	public class ExternalSystemLink
	{
		public string ExternalSystem
		{
			get;
			set;
		}

		public string Key
		{
			get;
			set;
		}
	}

	public class EntityType
	{
		public string Code
		{
			get;
			set;
		}
	}

	public class AccountStore
	{
		public Dictionary<UserAccount, List<ExternalSystemLink>> Links = new Dictionary<UserAccount, List<ExternalSystemLink>>();

		public List<ExternalSystemLink> ListExternalSystemLinksForAccount(UserAccount account)
		{
			List<ExternalSystemLink> links;
			return Links.TryGetValue(account, out links) ? links : new List<ExternalSystemLink>();
		}
	}

	public class FeedStore
	{
		public Dictionary<Guid, EntityType> EntityTypes = new Dictionary<Guid, EntityType>();

		public EntityType GetEntityType(Guid id)
		{
			EntityType entityType;
			return EntityTypes.TryGetValue(id, out entityType) ? entityType : null;
		}
	}

	public class DomainSecurityProviderException : Exception
	{
		public DomainSecurityProviderException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public abstract class DomainSecurityProvider
	{
		protected DomainSecurityProvider(Guid id, string name)
		{
		}

		public void Validate()
		{
			OnValidate();
		}

		public AccessLevel GetAccess(UserAccount user, string url, string externalKey, Guid entityTypeId, AccountStore accountStore, FeedStore feedStore)
		{
			return OnGetAccess(user, url, externalKey, entityTypeId, accountStore, feedStore);
		}

		protected abstract void OnValidate();

		protected abstract AccessLevel OnGetAccess(UserAccount user, string url, string externalKey, Guid entityTypeId, AccountStore accountStore, FeedStore feedStore);
	}

	public abstract class DomainSecurityProviderDescription
	{
		public Guid Id
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		protected DomainSecurityProviderDescription(bool flag)
		{
		}

		public DomainSecurityProvider CreateDomainSecurityProvider()
		{
			return OnCreateDomainSecurityProvider();
		}

		public abstract void Decrypt(Func<string, string> hash);

		public abstract DomainSecurityProviderDescription GetSecureCopy(Func<string, string> hash);

		protected abstract DomainSecurityProvider OnCreateDomainSecurityProvider();
	}
}
