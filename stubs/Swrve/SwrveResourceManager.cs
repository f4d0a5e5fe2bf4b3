// Stand-in for the Swrve analytics SDK's resource manager (the remote A/B-test resources of the user).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Swrve.ResourceManager
{
	public class SwrveResourceManager
	{
		// Null until the service has sent resources.
		public Dictionary<string, SwrveResource> UserResources;

		public SwrveResource GetResource(string resourceId)
		{
			SwrveResource resource;
			return UserResources != null && UserResources.TryGetValue(resourceId, out resource) ? resource : null;
		}

		// What the service holds for the user: resource id -> attribute name -> value.
		public void SetResourcesForTest(Dictionary<string, Dictionary<string, string>> resources)
		{
			UserResources = resources == null ? null : resources.ToDictionary(p => p.Key, p => new SwrveResource(p.Value));
		}
	}

	public class SwrveResource
	{
		public Dictionary<string, string> Attributes;

		public SwrveResource(Dictionary<string, string> attributes)
		{
			Attributes = new Dictionary<string, string>(attributes);
		}

		public T GetAttribute<T>(string attributeName, T defaultValue)
		{
			string value;
			if (!Attributes.TryGetValue(attributeName, out value))
			{
				return defaultValue;
			}
			try
			{
				return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
	}
}
