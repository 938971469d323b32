/*
 * Serves as the base for the LDAP entry models. Each subclass supplies a search filter and the
 * attribute names it wants, and SetFromSearchResult copies the first value of each attribute onto
 * the public property whose name matches it, ignoring case. Byte values are converted by their
 * length into a Guid or a SID string, numeric text into a DateTime for nullable DateTime
 * properties, and true or false text into a bool. The static helpers test for and fetch attributes
 * on a SearchResultEntry. CreateInstance builds a subclass through its SearchResultEntry
 * constructor, where the loading happens.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using ADScan.Domain.Interfaces;
using Common.Logging;

namespace ADScan.Domain
{
    public abstract class ActiveDirectoryObject : IActiveDirectoryObject
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ActiveDirectoryObject).Name);

        /// <summary>
        /// Every subclass list starts with these names, because each override appends to
        /// base.GetExptectedAttributes().
        /// </summary>
        private static readonly string[] expectedAttributes = { "objectGuid", "distinguishedName", "name", "objectClass", "objectSid" };

        /// <summary>
        /// A 16-byte value is taken as a GUID and a 28-byte value as a security identifier; a byte
        /// value of any other length is stored as null.
        /// </summary>
        internal enum NamedByteArrayLengths
        {
            Guid = 16,
            SecurityId = 28
        }

        public abstract string LdapQuery { get; }

        #region IActiveDirectoryObject Members

        public string DistinguishedName { get; set; }

        public string Name { get; set; }

        public string ObjectClass { get; set; }

        public Guid? ObjectGuid { get; set; }

        public string ObjectSid { get; set; }

        #endregion

        public ActiveDirectoryObject()
        {
        }

        public ActiveDirectoryObject(SearchResultEntry searchResult)
        {
            SetFromSearchResult(searchResult);
        }

        /// <summary>
        /// Activator throws MissingMethodException when T has no public constructor that takes one
        /// SearchResultEntry.
        /// </summary>
        public static T CreateInstance<T>(SearchResultEntry searchResult)
            where T : IActiveDirectoryObject
        {
            return (T)Activator.CreateInstance(typeof(T), new object[] { searchResult });
        }

        public void SetFromSearchResult(SearchResultEntry searchResult)
        {            
            // A null entry leaves the object unchanged, whereas the static helpers throw on null.
            if (searchResult == null) return;
            var attributes = GetExptectedAttributes();
            foreach (var attribute in attributes)
            {
                // Maps attribute names to properties by name, ignoring case (for example lastlogon
                // maps to LastLogon), and skips any name with no public property.
                var propertyInfo = GetType().GetProperty(attribute, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (propertyInfo != null)
                {
                    if (AttributeHasValue(searchResult, attribute))
                    {
                        // Only the first value of a multi-valued attribute is used.
                        var propertyValue = GetValueFromAttribute(searchResult, attribute)[0];
                        if (propertyValue != null)
                        {
                            // Byte values are converted by length whatever the property type. For
                            // example, a 16-byte objectGuid becomes a Guid that the Guid? property
                            // accepts, and a 28-byte objectSid becomes the SID's string form.
                            if (propertyValue.GetType() == typeof(byte[]))
                            {
                                if (((byte[])propertyValue).Length == (int)NamedByteArrayLengths.Guid)
                                {
                                    propertyValue = new Guid((byte[])propertyValue);
                                }
                                else if (((byte[])propertyValue).Length == (int)NamedByteArrayLengths.SecurityId)
                                {
                                    try
                                    {
                                        propertyValue = new SecurityIdentifier((byte[])propertyValue, 0).Value;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Warn(String.Format("Unable to parse Security id \"{0}\". Length = {1}. {2}", propertyValue, ((byte[])propertyValue).Length, ex));
                                        propertyValue = null;
                                    }
                                }
                                else
                                {
                                    propertyValue = null;
                                }
                            }
                            else if (propertyInfo.PropertyType == typeof(DateTime?))
                            {
                                long longValue;
                                // DateTime.FromFileTime reads the number as a Windows file time
                                // and converts it to local time; text that is not a long becomes
                                // null.
                                if (long.TryParse(propertyValue.ToString(), out longValue))
                                    propertyValue = DateTime.FromFileTime(longValue);
                                else
                                    propertyValue = null;
                            }
                            else if (propertyInfo.PropertyType == typeof(bool) || propertyInfo.PropertyType == typeof(bool?))
                            {
                                bool parsed;
                                // bool.TryParse accepts true or false in any letter case, so TRUE
                                // and FALSE parse. Any other text becomes null, and a plain bool
                                // property cannot take null, so Invoke throws and the error is
                                // logged.
                                if (bool.TryParse(propertyValue.ToString(), out parsed))
                                    propertyValue = parsed;
                                else
                                    propertyValue = null;
                            }
                        }
                        try
                        {
                            // A value that does not fit the property, such as a Guid for a string
                            // property, or a property with no public setter, makes this throw. The
                            // error is logged, that property stays unchanged and the loop goes on.
                            propertyInfo.GetSetMethod().Invoke(this, new[] { propertyValue });
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(String.Format("An error occured setting properties {0}", ex));
                        }
                    }
                }
            }
        }

        public override string ToString()
        {
            return ToString('|');
        }

        /// <summary>
        /// Writes each public instance property as Name[Type]:value and joins them with the
        /// delimiter. Every getter runs here, so for a computer this starts DNS lookups through
        /// IPAddresses and LikelyIPAddress.
        /// </summary>
        public string ToString(char delimitter)
        {
            return string.Join(delimitter.ToString(),
                (from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                 select string.Format("{0}[{1}]:{2}", p.Name, p.PropertyType, p.GetGetMethod().Invoke(this, null))));
        }

        /// <summary>
        /// An attribute with no values is treated the same as a missing one.
        /// </summary>
        public static bool AttributeHasValue(DirectoryAttribute attribute)
        {
            return attribute != null && attribute.Count > 0;
        }

        /// <summary>
        /// Throws on a null entry or an empty name, and returns false without a lookup when the
        /// entry has no attributes.
        /// </summary>
        public static bool AttributeHasValue(SearchResultEntry searchResult, string attributeName)
        {
            if (searchResult == null)
                throw new ArgumentNullException("searchResult");
            if (String.IsNullOrEmpty(attributeName))
                throw new ArgumentNullException("attributeName");
            return searchResult.Attributes.Count > 0 && AttributeHasValue(searchResult.Attributes[attributeName]);
        }

        /// <summary>
        /// Returns null rather than an empty attribute, and throws as AttributeHasValue does on a
        /// null entry or an empty name.
        /// </summary>
        public static DirectoryAttribute GetValueFromAttribute(SearchResultEntry entry, string attributeName)
        {
            DirectoryAttribute returnValue = null;
            if (AttributeHasValue(entry, attributeName))
                returnValue = entry.Attributes[attributeName];
            return returnValue;
        }

        /// <summary>
        /// Returns null when the first value is not a string, for example when it is a byte array.
        /// </summary>
        public static string GetStringValueFromAttribute(DirectoryAttribute attribute)
        {
            string returnValue = null;
            if (AttributeHasValue(attribute))
                returnValue = attribute[0] as String;
            return returnValue;
        }

        public static string GetStringValueFromAttribute(SearchResultEntry entry, string attributeName)
        {
            return GetStringValueFromAttribute(GetValueFromAttribute(entry, attributeName));
        }

        /// <summary>
        /// Returns a new list on each call, so overrides can append without changing the shared
        /// static array.
        /// </summary>
        public virtual List<string> GetExptectedAttributes()
        {
            return new List<string>(expectedAttributes);
        }
    }
}
