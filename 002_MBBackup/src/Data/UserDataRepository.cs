/*
 * Reads every stored play-state record for one user from a SQLite user-data database whose path
 * the caller supplies, joining each row to its key in UserDataKeys2. GetAllUserData opens a fresh
 * connection under the base class read lock and runs one prepared query inside a transaction. It
 * then maps each row with ReadRow, whose column order must match the select list.
 */
using Emby.Data;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Persistence;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SQLitePCL.pretty;
using MediaBrowser.Controller;

namespace MBBackup.Data
{
    public class UserDataRepository : BaseSqliteRepository
    {
        private readonly IJsonSerializer _json;

        /// <summary>
        /// Each call opens its own connection instead of sharing one.
        /// </summary>
        protected override bool EnableSingleConnection => false;

        public UserDataRepository(ILogger logger, IServerApplicationPaths appPaths, IJsonSerializer json, string dbFilePath) : base(logger)
        {
            _json = json;

            DbFilePath = dbFilePath;
        }

        public List<UserItemData> GetAllUserData(long internalUserId)
        {
            // Zero and negative ids are rejected before any database work.
            if (internalUserId <= 0)
            {
                throw new ArgumentNullException("internalUserId");
            }

            var list = new List<UserItemData>();

            using (WriteLock.Read())
            {
                using (var connection = CreateConnection(false))
                {
                    // The transaction is committed on success. On any failure, including one
                    // partway through reading rows, it is rolled back and the exception is
                    // rethrown.
                    connection.BeginTransaction(TransactionMode);

                    try
                    {
                        var commandText = "select UserDataKeys2.UserDataKey,rating,played,playCount,isFavorite,hideFromResume,playbackPositionTicks,LastPlayedDateInt,AudioStreamIndex,SubtitleStreamIndex,RatingLastModified,PlaystateLastModified from UserDatas join UserDataKeys2 on UserDataKeys2.Id=UserDatas.UserDataKeyId where userId=@UserId";

                        using (var statement = PrepareStatement(connection, commandText))
                        {
                            var paramIndex = 0;

                            // Binds the only parameter, @UserId, at index 0.
                            statement.TryBind(paramIndex++, internalUserId);

                            foreach (var row in statement.ExecuteQuery())
                            {

                                // Passing Key tells ReadRow that column 0 holds the key, which
                                // moves every later column along by one.
                                list.Add(ReadRow(row, new UserDataFields[] { UserDataFields.Key }));
                            }
                        }

                        connection.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        connection.RollbackTransaction();
                        throw;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Walks the columns in select-list order with a running index. With Key present, the key
        /// is at 0, rating at 1, played at 2, playCount at 3, and so on up to PlaystateLastModified
        /// at 11. Without Key, every column comes one position earlier.
        /// </summary>
        private static UserItemData ReadRow(IResultSet reader, UserDataFields[] fields)
        {
            var data = new UserItemData();

            var index = 0;

            if (fields.Contains(UserDataFields.Key))
            {
                data.Key = reader.GetString(index);
                index++;
            }
            // A null rating leaves the default value, but the index still advances so that later
            // columns stay aligned.
            if (!reader.IsDBNull(index))
            {
                data.Rating = reader.GetDouble(index);
            }
            index++;
            data.Played = reader.GetBoolean(index);
            index++;
            data.PlayCount = reader.GetInt(index);
            index++;
            data.IsFavorite = reader.GetBoolean(index);
            index++;
            data.HideFromResume = reader.GetBoolean(index);
            index++;
            data.PlaybackPositionTicks = reader.GetInt64(index);
            index++;
            data.LastPlayedDate = reader.ReadNullableDateTimeOffset(index);
            index++;
            // The stream indexes are nullable in the table, so each is read only when present and
            // otherwise keeps its default.
            if (!reader.IsDBNull(index))
            {
                data.AudioStreamIndex = reader.GetInt(index);
            }
            index++;
            if (!reader.IsDBNull(index))
            {
                data.SubtitleStreamIndex = reader.GetInt(index);
            }
            index++;

            data.RatingLastModified = reader.ReadNullableDateTimeOffset(index);
            index++;
            data.PlaystateLastModified = reader.ReadNullableDateTimeOffset(index);
            index++;

            return data;
        }
    }
}
