/*
 * Runs the built console program against XML account files and checks what it leaves in them.
 * Write serializes contacts into a file named after an account in this test's folder, Run starts
 * the program there and returns its output lines, and Read deserializes an account file
 * afterwards. Each test writes its files before calling Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Google.Contacts;
using Google.GData.Contacts;
using Xunit;

namespace TALVILIX.GoogleContactsSync.ConsoleApp.Tests
{
    // Each test runs the built program in a new folder holding the account files of the stand-in service.
    public class SyncTests : IDisposable
    {
        const string SOURCE = "source@example.com.xml";
        const string DESTINATION = "destination@example.com.xml";
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<Contact>));
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder, which
        /// Dispose deletes along with all its files.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void SyncReplacesTheDestinationsGlobalContactsWithTheSourceContacts()
        {
            Write(SOURCE, Person("s1", "Ada", "friends", "Team", "Engines"), Person("s2", "Alan", "work", "Origin", "Elsewhere"));
            // d2 carries the Origin tag that copies get and is expected to go, while d1 is
            // expected to stay.
            Write(DESTINATION, Person("d1", "Own", "family", "Team", "Home"), Person("d2", "Old", "work", "Origin", "Global Address List"));
            string sourceBefore = File.ReadAllText(Path.Combine(folder, SOURCE));

            Run();

            List<Contact> destination = Read(DESTINATION);
            // Own contacts stay first and the copies follow in source order.
            Assert.Equal(new[] { "Own", "Ada", "Alan" }, destination.Select(contact => contact.Name.FullName));
            Assert.Equal("family", Assert.Single(destination[0].GroupMembership));
            foreach (Contact contact in destination.Skip(1))
            {
                // Copies lose their groups and keep only the Origin tag, whatever groups and
                // fields the source contact had.
                Assert.Empty(contact.GroupMembership);
                UserDefinedField tag = Assert.Single(contact.ContactEntry.UserDefinedFields);
                Assert.Equal(("Origin", "Global Address List"), (tag.Key, tag.Value));
            }
            // The program must leave the source account file unchanged.
            Assert.Equal(sourceBefore, File.ReadAllText(Path.Combine(folder, SOURCE)));
        }

        [Fact]
        public void DeletesTaggedContactsBehindAFirstPageWithoutAny()
        {
            Write(SOURCE, Person("s1", "Ada", "work", "Team", "A"));
            // The 25 own contacts fill a first page of 25, so the tagged contact sits alone on the
            // second page.
            Write(DESTINATION, Enumerable.Range(0, 25).Select(i => Person("d" + i, "Own " + i, "work", "Team", "A"))
                .Append(Person("old", "Ada", "work", "Origin", "Global Address List")).ToArray());

            Run();

            List<Contact> destination = Read(DESTINATION);
            // Exactly one Ada means the old copy was removed and the new one added: 25 own
            // contacts plus 1 copy gives 26.
            Assert.Single(destination, contact => contact.Name.FullName == "Ada");
            Assert.Equal(26, destination.Count);
        }

        [Fact]
        public void InsertsBatchesOfAtMostAHundredAndANewRunDeletesTheLastOnePageByPage()
        {
            Write(SOURCE, Enumerable.Range(0, 250).Select(i => Person("s" + i, "Person " + i, "work", "Team", "A")).ToArray());

            string[] first = Run();
            string[] second = Run();

            // 250 source contacts are inserted as 100 + 100 + 50.
            Assert.Equal(new[] { "BATCH INSERTING 100 Contacts", "BATCH INSERTING 100 Contacts", "BATCH INSERTING 50 Contacts" },
                first.Where(line => line.StartsWith("BATCH INSERTING")));
            // The second run deletes the first run's 250 copies in ten pages of 25 before
            // inserting again, so the count stays at 250.
            Assert.Equal(Enumerable.Repeat("BATCH DELETING 25 Contacts", 10), second.Where(line => line.StartsWith("BATCH DELETING")));
            Assert.Equal(250, Read(DESTINATION).Count);
        }

        static Contact Person(string id, string name, string group, string key, string value)
        {
            Contact contact = new Contact { Id = id, Name = new Name { FullName = name } };
            contact.GroupMembership.Add(group);
            // The constructor takes the value first and the key second, which matches how Key and
            // Value are checked in the first test.
            contact.ContactEntry.UserDefinedFields.Add(new UserDefinedField(value, key));
            return contact;
        }

        void Write(string account, params Contact[] contacts)
        {
            using FileStream file = File.Create(Path.Combine(folder, account));
            serializer.Serialize(file, contacts.ToList());
        }

        List<Contact> Read(string account)
        {
            using FileStream file = File.OpenRead(Path.Combine(folder, account));
            return (List<Contact>)serializer.Deserialize(file);
        }

        string[] Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TALVILIX.GoogleContactsSync.ConsoleApp.dll"));
            using Process process = Process.Start(start);
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit code fails the test before its output is used.
            Assert.Equal(0, process.ExitCode);
            return output.Split(Environment.NewLine);
        }
    }
}
