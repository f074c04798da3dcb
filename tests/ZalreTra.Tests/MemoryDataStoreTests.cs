/*
 * Tests MemoryDataStore, which keeps OAuth token responses in memory by key. When the last
 * constructor argument is false, it reads a missing key from a JSON file named after the vendor
 * and email in the given folder. Clear deletes that file, and StoreUser moves the entry to a new
 * email and writes it to that email's file. The store's tasks are waited on with Wait and Result.
 */
using System;
using System.IO;
using Google.Apis.Auth.OAuth2.Responses;
using Xunit;
using ZalreTra.Api;

// These tests wait on the store's tasks: as async tests they would leave the thread that the window tests share.
#pragma warning disable xUnit1031

namespace ZalreTra.Tests
{
    /// <summary>
    /// Being in this collection keeps these tests running one at a time with the window tests.
    /// </summary>
    [Collection("Program")]
    public class MemoryDataStoreTests
    {
        private const string Vendor = "client.apps.googleusercontent.com";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder; the folder
        /// is created only when something is saved.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "zalretra-oauth-" + Guid.NewGuid().ToString("N"));

        private string SavedFile(string email)
        {
            return Path.Combine(_folder, Vendor + "-" + email + ".json");
        }

        private void Save(string email, string accessToken)
        {
            // The folder does not exist until this call.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SavedFile(email), "{\"access_token\":\"" + accessToken + "\"}");
        }

        private static TokenResponse Get(MemoryDataStore store, string email)
        {
            return store.GetAsync<TokenResponse>(email).Result;
        }

        [Fact]
        public void StoredValueComesBackUntilDeleted()
        {
            // true makes the store skip the saved file.
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, true);
            store.StoreAsync("a@example.com", new TokenResponse { AccessToken = "t1" }).Wait();

            Assert.Equal("t1", Get(store, "a@example.com").AccessToken);
            store.DeleteAsync<TokenResponse>("a@example.com").Wait();
            Assert.Null(Get(store, "a@example.com"));
        }

        [Fact]
        public void MissingKeyFallsBackToTheSavedFileUnlessCheckedFromScratch()
        {
            Save("a@example.com", "saved");

            // With false, a key missing from memory is read from the file written above, and
            // IsSavedFileUsed becomes true.
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, false);
            Assert.Equal("saved", Get(store, "a@example.com").AccessToken);
            Assert.True(store.IsSavedFileUsed);

            var fromScratch = new MemoryDataStore(Vendor, "a@example.com", _folder, true);
            Assert.Null(Get(fromScratch, "a@example.com"));
            Assert.False(fromScratch.IsSavedFileUsed);
        }

        [Fact]
        public void ClearRemovesTheSavedFile()
        {
            Save("a@example.com", "saved");
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, false);
            // Loads the file first, so IsSavedFileUsed is true before Clear and the check below
            // shows that Clear resets it.
            Get(store, "a@example.com");

            store.ClearAsync().Wait();

            Assert.False(File.Exists(SavedFile("a@example.com")));
            Assert.False(store.IsSavedFileUsed);
            Assert.Null(Get(store, "a@example.com"));
        }

        [Fact]
        public void StoreUserMovesTheEntryToTheNewEmailAndSavesIt()
        {
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, true);
            store.StoreAsync("a@example.com", new TokenResponse { AccessToken = "t1" }).Wait();

            store.StoreUser("b@example.com");

            Assert.Null(Get(store, "a@example.com"));
            Assert.Equal("t1", Get(store, "b@example.com").AccessToken);
            Assert.Contains("t1", File.ReadAllText(SavedFile("b@example.com")));
        }
    }
}
