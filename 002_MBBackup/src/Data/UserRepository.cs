/*
 * Loads all local users from a SQLite user database whose path the caller supplies. Each
 * LocalUsersv2 row holds an internal id, a guid and a serialized blob. GetUser deserializes the
 * blob into a User and then stamps it with the row's id and guid.
 */
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using SQLitePCL.pretty;
using Emby.Data;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Persistence;
using SQLitePCL;

namespace MBBackup.Data
{
    public class UserRepository : BaseSqliteRepository
    {
        private readonly IJsonSerializer _json;

        /// <summary>
        /// Each call opens its own connection instead of sharing one.
        /// </summary>
        protected override bool EnableSingleConnection => false;

        public UserRepository(ILogger logger,
            IJsonSerializer json, string dbFilePath) : base(logger)
        {
            _json = json;
            DbFilePath = dbFilePath;
        }

        public List<User> RetrieveAllUsers()
        {
            var users = new List<User>();

            using (WriteLock.Read())
            {
                using (var connection = CreateConnection(true))
                {
                    using (var statement = PrepareStatement(connection, "select id,guid,data from LocalUsersv2"))
                    {
                        // One User is added per table row, in the order the query returns them.
                        foreach (var row in statement.ExecuteQuery())
                        {
                            users.Add(GetUser(row));
                        }
                    }
                }
            }
            return users;
        }

        private User GetUser(IResultSet row)
        {
            long id = row.GetInt64(0);
            Guid guid = row.GetGuid(1);

            var serialized = row.GetBlob(2);
            var user = _json.DeserializeFromBytes<User>(serialized);

            // The ids from the row's own columns override any values the blob held.
            user.InternalId = id;
            user.Id = guid;
            return user;
        }
    }
}
