using System;
using System.IO;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Responses;
using Xunit;
using ZalreTra.Api;

namespace ZalreTra.Tests
{
    public class MemoryDataStoreTests
    {
        private const string Vendor = "client.apps.googleusercontent.com";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "zalretra-oauth-" + Guid.NewGuid().ToString("N"));

        private string SavedFile(string email)
        {
            return Path.Combine(_folder, Vendor + "-" + email + ".json");
        }

        private void Save(string email, string accessToken)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SavedFile(email), "{\"access_token\":\"" + accessToken + "\"}");
        }

        [Fact]
        public async Task StoredValueComesBackUntilDeleted()
        {
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, true);
            await store.StoreAsync("a@example.com", new TokenResponse { AccessToken = "t1" });

            Assert.Equal("t1", (await store.GetAsync<TokenResponse>("a@example.com")).AccessToken);
            await store.DeleteAsync<TokenResponse>("a@example.com");
            Assert.Null(await store.GetAsync<TokenResponse>("a@example.com"));
        }

        [Fact]
        public async Task MissingKeyFallsBackToTheSavedFileUnlessCheckedFromScratch()
        {
            Save("a@example.com", "saved");

            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, false);
            Assert.Equal("saved", (await store.GetAsync<TokenResponse>("a@example.com")).AccessToken);
            Assert.True(store.IsSavedFileUsed);

            var fromScratch = new MemoryDataStore(Vendor, "a@example.com", _folder, true);
            Assert.Null(await fromScratch.GetAsync<TokenResponse>("a@example.com"));
            Assert.False(fromScratch.IsSavedFileUsed);
        }

        [Fact]
        public async Task ClearRemovesTheSavedFile()
        {
            Save("a@example.com", "saved");
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, false);
            await store.GetAsync<TokenResponse>("a@example.com");

            await store.ClearAsync();

            Assert.False(File.Exists(SavedFile("a@example.com")));
            Assert.False(store.IsSavedFileUsed);
            Assert.Null(await store.GetAsync<TokenResponse>("a@example.com"));
        }

        [Fact]
        public async Task StoreUserMovesTheEntryToTheNewEmailAndSavesIt()
        {
            var store = new MemoryDataStore(Vendor, "a@example.com", _folder, true);
            await store.StoreAsync("a@example.com", new TokenResponse { AccessToken = "t1" });

            store.StoreUser("b@example.com");

            Assert.Null(await store.GetAsync<TokenResponse>("a@example.com"));
            Assert.Equal("t1", (await store.GetAsync<TokenResponse>("b@example.com")).AccessToken);
            Assert.Contains("t1", File.ReadAllText(SavedFile("b@example.com")));
        }
    }
}
