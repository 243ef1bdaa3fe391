using System;
using System.Collections.Generic;
using System.IO;

namespace Mineza.Launcher
{
    // Who is signed in, kept between starts in a small JSON file in the data folder.
    public sealed class TokenStore
    {
        readonly string file;

        public TokenStore(string file)
        {
            this.file = file;
        }

        // Null when nobody is signed in, or when the file can't be read: then the player signs in again.
        public Account Load()
        {
            try
            {
                var obj = Json.ReadObject(File.ReadAllText(file));
                return new Account(Json.String(obj, "player"), Json.String(obj, "token"), Json.String(obj, "handle"));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                return null;
            }
        }

        public void Save(Account account)
        {
            File.WriteAllText(file, Json.Write(new Dictionary<string, object>
            {
                { "player", account.PlayerName }, { "token", account.Token }, { "handle", account.Handle },
            }));
        }

        public void Delete()
        {
            File.Delete(file);
        }
    }
}
