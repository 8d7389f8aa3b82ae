// Stand-in for the Google Data API client library (Google.Contacts, Google.GData.Client, Google.GData.Contacts)
// and for Google's contacts service and sign-in, none of which can be had here. The service keeps each account
// as the file <username>.xml in the current working folder; sign-in accepts any password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Google.GData.Client;
using Google.GData.Contacts;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        internal readonly string UserName;

        /// <summary>
        /// Only the user name is kept, to choose the account file; applicationName is ignored here,
        /// while the library passes it on to the service with its requests.
        /// </summary>
        public RequestSettings(string applicationName, string userName, string password)
        {
            UserName = userName;
        }
    }

    public class Feed<T>
    {
        // The service's default page size.
        const int PAGE_SIZE = 25;
        readonly List<T> allEntries;
        readonly int start;

        internal Feed(List<T> allEntries, int start)
        {
            this.allEntries = allEntries;
            this.start = start;
        }

        public bool AutoPaging { get; set; }

        public IEnumerable<T> Entries => AutoPaging ? allEntries.Skip(start) : allEntries.Skip(start).Take(PAGE_SIZE);

        // Where the next page link points, or null when this page is the last.
        internal int? NextStart => start + PAGE_SIZE < allEntries.Count ? start + PAGE_SIZE : null;
    }

    public enum GDataBatchOperationType { insert, delete }

    public enum FeedRequestType { Next }
}

namespace Google.GData.Contacts
{
    public class ContactEntry
    {
        public List<UserDefinedField> UserDefinedFields { get; set; } = new List<UserDefinedField>();
    }

    public class UserDefinedField
    {
        public UserDefinedField() { }

        public UserDefinedField(string value, string key)
        {
            Value = value;
            Key = key;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace Google.Contacts
{
    public class Name
    {
        public string FullName { get; set; }
    }

    public class Contact
    {
        public string Id { get; set; }
        public Name Name { get; set; } = new Name();
        public List<string> GroupMembership { get; set; } = new List<string>();
        public ContactEntry ContactEntry { get; set; } = new ContactEntry();
    }

    public class ContactsRequest
    {
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<Contact>));
        readonly string accountFile;

        public ContactsRequest(RequestSettings settings)
        {
            accountFile = settings.UserName + ".xml";
        }

        public Feed<Contact> GetContacts()
        {
            return new Feed<Contact>(Load(), 0);
        }

        // Follows the feed's next page link; null when it has none.
        public Feed<Contact> Get(Feed<Contact> feed, FeedRequestType operation)
        {
            return feed.NextStart is int next ? new Feed<Contact>(Load(), next) : null;
        }

        public void Batch(List<Contact> entries, Feed<Contact> feed, GDataBatchOperationType type)
        {
            List<Contact> stored = Load();
            if (type == GDataBatchOperationType.insert)
            {
                foreach (Contact contact in entries)
                {
                    // The stub makes a new GUID for each inserted contact and writes it onto the
                    // caller's object; the real service assigns contact ids on its side.
                    contact.Id = Guid.NewGuid().ToString();
                    stored.Add(contact);
                }
            }
            else
            {
                stored.RemoveAll(contact => entries.Any(entry => entry.Id == contact.Id));
            }
            using (FileStream file = File.Create(accountFile))
            {
                serializer.Serialize(file, stored);
            }
        }

        List<Contact> Load()
        {
            if (!File.Exists(accountFile))
            {
                return new List<Contact>();
            }
            using (FileStream file = File.OpenRead(accountFile))
            {
                return (List<Contact>)serializer.Deserialize(file);
            }
        }
    }
}
