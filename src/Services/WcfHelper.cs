/*
 * Holds the shared WCF namespace constants and a check that tells whether a service class is
 * declared as a single-instance service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace TELVANEX.Server.Services
{
	public static class WcfHelper
	{
		/// <summary>
		/// Used by both service behaviors and data contracts. Changing either value changes the
		/// wire contract that existing clients expect.
		/// </summary>
		public const string SERVICE_NAMESPACE_GATEWAYSERVICES = "http://www.brirerio.com/services/gateway";
		public const string DATA_NAMESPACE_GATEWAYSERVICES = "http://www.brirerio.com/services/gateway";

		/// <summary>
		/// Reads attribute metadata without constructing any attribute and matches ServiceBehavior
		/// by its simple type name. It returns true only when the named InstanceContextMode
		/// argument is Single; an unset argument, another mode or a value that fails the cast gives
		/// false. FileService, for example, gives true.
		/// </summary>
		public static bool IsServiceTypeSingletonLimited(Type serviceType)
		{
			var result = false;
			IList<CustomAttributeData> serviceBehaviorAttributes = serviceType.GetCustomAttributesData();
			foreach (var data in serviceBehaviorAttributes)
			{
				var name = data.Constructor.DeclaringType.Name;
				switch (name)
				{
					case "ServiceBehavior":
					case "ServiceBehaviorAttribute":
						foreach (var arg in data.NamedArguments)
						{
							if (arg.MemberInfo != null && arg.MemberInfo.Name != null)
							{
								if (arg.MemberInfo.Name.Equals(nameof(ServiceBehaviorAttribute.InstanceContextMode), StringComparison.InvariantCultureIgnoreCase))
								{
									try
									{
										var value = (InstanceContextMode)arg.TypedValue.Value;
										if (value == InstanceContextMode.Single)
										{
											result = true;
											break;
										}
									}
									catch
									{
									}
								}
							}
						}

						break;
				}
			}

			return result;
		}
	}
}
