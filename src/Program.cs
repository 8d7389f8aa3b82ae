using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;

namespace TALVILIX.GoogleContactsSync.ConsoleApp
{
    class Program
    {
        const int MAX_BATCH_SIZE = 100;
        const string GOOGLE_APP_NAME = "TALVILIX.GoogleContactsSync.ConsoleApp";
        const string GAL_FIELD_KEY = "Origin";
        const string GAL_FIELD_VALUE = "Global Address List";

        static void Main(string[] args)
        {
            // English: gets global addresses from the source
            List<Contact> gatheredContacts = GetSourceContacts(ConfigurationManager.AppSettings["SourceGoogleUsername"], ConfigurationManager.AppSettings["SourceGooglePassword"]);

            // English: deletes existing global address contacts from the destination.
            // We do this because Google no longer provides a way to search for the GAL fields, and we can't update the existing contacts because it insists the EMAIL field doesn't exist.
            DeleteExistingGlobalContacts(ConfigurationManager.AppSettings["DestinationGoogleUsername"], ConfigurationManager.AppSettings["DestinationGooglePassword"]);

            // English: once everything is deleted from the destination, we insert our now known contacts from the source.
            InsertContacts(gatheredContacts, ConfigurationManager.AppSettings["DestinationGoogleUsername"], ConfigurationManager.AppSettings["DestinationGooglePassword"]);
        }

        private static List<Contact> GetSourceContacts(string username, string password)
        {
            // INIT: vars
            List<Contact> returnCollection = new List<Contact>();
            RequestSettings settings = new RequestSettings(GOOGLE_APP_NAME, username, password);
            ContactsRequest cr = new ContactsRequest(settings);

            // English: Gets the primary feed with all of the contacts in it, letting the feed page through them automatically.
            // We do this because it will find all contacts in the account, rather than just ones created in the GAL. However, Google no longer supports their search method for these fields.
            Feed<Contact> contactFeed = cr.GetContacts();
            // Auto paging makes the loop read every page, so the returned list holds all source
            // contacts in memory.
            contactFeed.AutoPaging = true;
            foreach (Contact contact in contactFeed.Entries)
            {
                // English: pulls all direct groups memberships, as the global addresses should only be added as a user-defined field.
                while (contact.GroupMembership.Count > 0)
                {
                    // Group ids belong to the source account, so they are dropped before the
                    // contacts are sent to the destination.
                    contact.GroupMembership.RemoveAt(0);
                }
                // English: pulls all user fields, and replaces them with the Global Address List user defined field.
                while (contact.ContactEntry.UserDefinedFields.Count > 0)
                {
                    // Every existing user field is removed so the tag ends up as the only one.
                    contact.ContactEntry.UserDefinedFields.RemoveAt(0);
                }
                // Tagging here is what lets DeleteExistingGlobalContacts find these contacts in
                // the destination on the next run.
                contact.ContactEntry.UserDefinedFields.Add(new UserDefinedField(GAL_FIELD_VALUE, GAL_FIELD_KEY));
                Console.WriteLine(String.Format("RETRIEVING CONTACT: {0}", contact.Name.FullName));
                returnCollection.Add(contact);
            }

            return returnCollection;
        }

        private static void DeleteExistingGlobalContacts(string username, string password)
        {
            // INIT: vars
            RequestSettings settings = new RequestSettings(GOOGLE_APP_NAME, username, password);
            ContactsRequest cr = new ContactsRequest(settings);

            // English: Retrieves a paged list of contacts, and removes the global address ones, until no page is left with anything to delete.
            Feed<Contact> contactFeed = cr.GetContacts();
            // Paging is off so each pass sees only one page, keeping every delete batch no larger
            // than a single page.
            contactFeed.AutoPaging = false;
            List<Contact> contactsToDelete;
            do
            {
                contactsToDelete = new List<Contact>();
                // English: Finds the Global Address-based contacts
                foreach (Contact contact in contactFeed.Entries)
                {
                    // A contact carrying the tag pair more than once is queued once per match, so
                    // it can appear twice in the same delete batch.
                    for (int i = 0; i < contact.ContactEntry.UserDefinedFields.Count; i++)
                    {
                        if (contact.ContactEntry.UserDefinedFields[i].Key == GAL_FIELD_KEY
                            && contact.ContactEntry.UserDefinedFields[i].Value == GAL_FIELD_VALUE)
                        {
                            Console.WriteLine(String.Format("PENDING DELETE: {0}", contact.Name.FullName));
                            contactsToDelete.Add(contact);
                        }
                    }
                }
                Console.WriteLine("BATCH DELETING {0} Contacts", contactsToDelete.Count);
                // English: Batches up the delete so it doesn't blow up the entire thing.
                cr.Batch(contactsToDelete, contactFeed, GDataBatchOperationType.delete);
                // Deletes shift the remaining contacts, so the first page is fetched again after them;
                // a page with nothing to delete is followed by the next page link, until there is none.
                contactFeed = contactsToDelete.Count > 0 ? cr.GetContacts() : cr.Get(contactFeed, FeedRequestType.Next);
            } while (contactFeed != null && contactFeed.Entries.Count() > 0);
        }

        private static void InsertContacts(List<Contact> contacts, string username, string password)
        {
            // INIT: vars
            RequestSettings settings = new RequestSettings(GOOGLE_APP_NAME, username, password);
            ContactsRequest cr = new ContactsRequest(settings);
            // This feed is passed only as the target of the batch calls; its entries are never
            // read.
            Feed<Contact> contactFeed = cr.GetContacts();
            List<Contact> contactsToInsert = new List<Contact>();

            // English: loops through all of the contacts to insert, batches them up, and pushes it to google
            foreach (Contact contactToInsert in contacts)
            {
                Console.WriteLine(String.Format("PENDING INSERT: {0}", contactToInsert.Name.FullName));
                contactsToInsert.Add(contactToInsert);
                // Batches are capped at MAX_BATCH_SIZE contacts, so each upload sends at most 100
                // entries.
                if (contactsToInsert.Count == MAX_BATCH_SIZE)
                {
                    Console.WriteLine("BATCH INSERTING {0} Contacts", contactsToInsert.Count);
                    cr.Batch(contactsToInsert, contactFeed, GDataBatchOperationType.insert);
                    // A new list is created rather than cleared, so the list already passed to
                    // Batch is not changed afterwards.
                    contactsToInsert = new List<Contact>();
                }
            }
            // Flushes the leftover contacts, for example 250 contacts go as 100, 100 and then 50;
            // with exactly 200, or with no contacts, this sends an empty batch.
            Console.WriteLine("BATCH INSERTING {0} Contacts", contactsToInsert.Count);
            cr.Batch(contactsToInsert, contactFeed, GDataBatchOperationType.insert);
        }
    }
}
