/*
 * Reads and writes a MySQL media table and a category table through Dapper, creating a fresh
 * connection for each call. Categories are linked to media rows only by name text: each media row
 * stores its own copy of a category name and colour, and the save, rename and delete methods
 * rewrite those copies to keep them in step with the category table. Folder-scoped methods compare
 * stored paths after normalising separators, so rows saved with either slash style are found.
 * EnsureCategoryTableAsync creates or extends the category table, which GetCategoriesAsync and
 * SaveCategoryAsync read and write by their newer columns.
 */
using Dapper;
using LanviTec.App.Core.Runtime;
using LanviTec.App.Models;
using MySqlConnector;

namespace LanviTec.App.Services
{
    public class DatabaseService
    {
        /// <summary>
        /// The string is rebuilt on every access, so a change to RuntimeEnvironment.ActiveDbPort
        /// applies to the next connection created.
        /// </summary>
        private string _connectionString =>
            $"Server=127.0.0.1;Port={RuntimeEnvironment.ActiveDbPort};" +
            "Database=selvabex_playout;" +
            "Uid=root;" +
            "Pwd=;" +
            "CharSet=utf8mb4;" +
            "Allow User Variables=True;" +
            "Connection Timeout=10;" +
            "Default Command Timeout=30;";

        public async Task<List<MediaFile>> GetMediaFilesAsync()
        {
            // The connection is not opened here; Dapper opens a closed connection for the query
            // and closes it again, and await using disposes it when the method ends.
            await using var connection = new MySqlConnection(_connectionString);

            // CategoryId comes from matching names after trimming and lower-casing both sides, so
            // " News " on a media row matches a category named news; with no match the LEFT JOIN
            // gives NULL and COALESCE turns it into 0. Name and colour still come from the media
            // row itself, and rows are returned newest id first.
            var sql = @"
                SELECT
                    mf.id AS Id,
                    mf.file_path AS FilePath,
                    mf.file_name AS FileName,
                    mf.caspar_name AS EngineName,
                    mf.title AS Title,
                    mf.media_type AS MediaType,
                    mf.duration_seconds AS DurationSeconds,
                    mf.width AS Width,
                    mf.height AS Height,
                    mf.fps AS Fps,
                    mf.video_codec AS VideoCodec,
                    mf.audio_codec AS AudioCodec,
                    mf.thumbnail_path AS ThumbnailPath,

                    COALESCE(mc.id, 0) AS CategoryId,
                    mf.category_name AS CategoryName,
                    mf.category_color AS CategoryColor

                FROM media_files mf

                LEFT JOIN media_categories mc
                    ON LOWER(TRIM(mc.name)) =
                    LOWER(TRIM(mf.category_name))

                ORDER BY mf.id DESC;
            ";

            var result = await connection.QueryAsync<MediaFile>(sql);

            return result.AsList();
        }

        public async Task InsertOrUpdateMediaFileAsync(MediaFile media)
        {
            await using var connection = new MySqlConnection(_connectionString);

            // Dapper binds each @ parameter to the MediaFile property of the same name, so
            // EngineName fills caspar_name. When the insert collides with an existing unique key,
            // the existing row keeps its id and file_path, every other listed column takes the new
            // value and updated_at is stamped.
            var sql = @"
                INSERT INTO media_files
                (
                    file_path,
                    file_name,
                    caspar_name,
                    title,
                    media_type,
                    duration_seconds,
                    width,
                    height,
                    fps,
                    video_codec,
                    audio_codec,
                    thumbnail_path,
                    category_name,
                    category_color
                )
                VALUES
                (
                    @FilePath,
                    @FileName,
                    @EngineName,
                    @Title,
                    @MediaType,
                    @DurationSeconds,
                    @Width,
                    @Height,
                    @Fps,
                    @VideoCodec,
                    @AudioCodec,
                    @ThumbnailPath,
                    @CategoryName,
                    @CategoryColor
                )
                ON DUPLICATE KEY UPDATE
                    file_name = VALUES(file_name),
                    caspar_name = VALUES(caspar_name),
                    title = VALUES(title),
                    media_type = VALUES(media_type),
                    duration_seconds = VALUES(duration_seconds),
                    width = VALUES(width),
                    height = VALUES(height),
                    fps = VALUES(fps),
                    video_codec = VALUES(video_codec),
                    audio_codec = VALUES(audio_codec),
                    thumbnail_path = VALUES(thumbnail_path),
                    category_name = VALUES(category_name),
                    category_color = VALUES(category_color),
                    updated_at = CURRENT_TIMESTAMP;
            ";

            await connection.ExecuteAsync(sql, media);
        }
        
        public async Task<int> UpdateMediaThumbnailPathAsync(
            string filePath,
            string thumbnailPath)
        {
            // A blank path returns 0 without opening a connection; otherwise the result is the row
            // count reported by ExecuteAsync.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return 0;
            }

            await using var connection = new MySqlConnection(_connectionString);

            // The path must equal the stored text as the column's collation compares it; unlike
            // the folder methods, no separator normalisation is done here.
            const string sql = @"
        UPDATE media_files
        SET thumbnail_path = @thumbnailPath
        WHERE file_path = @filePath;
    ";

            return await connection.ExecuteAsync(
                sql,
                new
                {
                    filePath,
                    thumbnailPath
                });
        }
        
        public async Task<int> DeleteMediaFileByPathAsync(string filePath)
        {
            // The thumbnail update's exact-path rule applies here too: a blank path returns 0, and
            // a row stored with the other separator style is not deleted.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return 0;
            }

            await using var connection = new MySqlConnection(_connectionString);

            const string sql = @"
        DELETE FROM media_files
        WHERE file_path = @FilePath;
    ";

            return await connection.ExecuteAsync(
                sql,
                new
                {
                    FilePath = filePath
                });
        }
        
        public async Task<List<MediaFile>> GetMediaFilesUnderRootAsync(
            string rootFolder)
        {
            await using var connection = new MySqlConnection(_connectionString);

            // Example: " D:\Media\ " normalises to "D:\Media", so rootBackslash becomes
            // "D:\Media\" and rootSlash becomes "D:/Media/".
            var root =
                NormalizeRootFolderForDatabase(rootFolder);

            // The trailing separator keeps a sibling folder such as D:\MediaX\clip.mp4 from
            // matching the root D:\Media.
            var rootBackslash =
                root.TrimEnd('\\', '/') + "\\";

            // This prefix is compared with the stored path after every backslash is turned into a
            // slash, so a mixed path such as D:\Media/clip.mp4 still matches. For an empty root
            // the prefixes are a lone \ and /, which match paths that are empty or start with a
            // separator.
            var rootSlash =
                root.Replace("\\", "/").TrimEnd('/') + "/";

            // CHAR(92) is the backslash character, written as a function call instead of a quoted
            // literal. The three OR branches match the root itself, a backslash prefix on the raw
            // path, and a slash prefix on the slash-converted path.
            var sql = @"
        SELECT
            mf.id AS Id,
            mf.file_path AS FilePath,
            mf.file_name AS FileName,
            mf.caspar_name AS EngineName,
            mf.title AS Title,
            mf.media_type AS MediaType,
            mf.duration_seconds AS DurationSeconds,
            mf.width AS Width,
            mf.height AS Height,
            mf.fps AS Fps,
            mf.video_codec AS VideoCodec,
            mf.audio_codec AS AudioCodec,
            mf.thumbnail_path AS ThumbnailPath,

            COALESCE(mc.id, 0) AS CategoryId,
            mf.category_name AS CategoryName,
            mf.category_color AS CategoryColor

        FROM media_files mf

        LEFT JOIN media_categories mc
            ON LOWER(TRIM(mc.name)) =
            LOWER(TRIM(mf.category_name))

        WHERE
            mf.file_path = @Root
            OR LEFT(
                mf.file_path,
                CHAR_LENGTH(@RootBackslash)
            ) = @RootBackslash
            OR LEFT(
                REPLACE(mf.file_path, CHAR(92), '/'),
                CHAR_LENGTH(@RootSlash)
            ) = @RootSlash;
    ";

            var result = await connection.QueryAsync<MediaFile>(
                sql,
                new
                {
                    Root = root,
                    RootBackslash = rootBackslash,
                    RootSlash = rootSlash
                });

            return result.AsList();
        }

        /// <summary>
        /// Uses the same root normalisation and three-way path match as
        /// GetMediaFilesUnderRootAsync, so it deletes the rows that method finds and returns the
        /// affected row count.
        /// </summary>
        public async Task<int> DeleteMediaFilesUnderRootAsync(
            string rootFolder)
        {
            await using var connection = new MySqlConnection(_connectionString);

            var root =
                NormalizeRootFolderForDatabase(rootFolder);

            var rootBackslash =
                root.TrimEnd('\\', '/') + "\\";

            var rootSlash =
                root.Replace("\\", "/").TrimEnd('/') + "/";

            var sql = @"
        DELETE FROM media_files
        WHERE
            file_path = @Root
            OR LEFT(file_path, CHAR_LENGTH(@RootBackslash)) = @RootBackslash
            OR LEFT(REPLACE(file_path, CHAR(92), '/'), CHAR_LENGTH(@RootSlash)) = @RootSlash;
    ";

            return await connection.ExecuteAsync(
                sql,
                new
                {
                    Root = root,
                    RootBackslash = rootBackslash,
                    RootSlash = rootSlash
                });
        }

        /// <summary>
        /// Trims surrounding whitespace and then every trailing slash or backslash, so "C:\"
        /// becomes "C:" and the callers build the prefix "C:\" from it. Null, empty or whitespace
        /// input becomes an empty string.
        /// </summary>
        private string NormalizeRootFolderForDatabase(
            string rootFolder)
        {
            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                return "";
            }

            return rootFolder.Trim().TrimEnd('\\', '/');
        }

        public async Task<List<MediaCategory>> GetCategoriesAsync()
        {
            await using var connection = new MySqlConnection(_connectionString);

            // COALESCE only supplies values for NULL columns: logo_type falls back to normal,
            // live_logo_enabled to 0 and news_ticker_enabled to 1. Categories come back sorted by
            // name.
            var sql = @"
                SELECT
                    id AS Id,
                    name AS Name,
                    color AS Color,
                    COALESCE(logo_type, 'normal') AS LogoType,
                    COALESCE(live_logo_enabled, 0) AS LiveLogoEnabled,
                    COALESCE(news_ticker_enabled, 1) AS NewsTickerEnabled
                FROM media_categories
                ORDER BY name ASC;
            ";

            var result = await connection.QueryAsync<MediaCategory>(sql);

            return result.AsList();
        }

        public async Task<int> CountMediaFilesByCategoryNameAsync(
            string categoryName)
        {
            // Counts by exact category_name match; a blank name returns 0 without querying.
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return 0;
            }

            await using var connection = new MySqlConnection(_connectionString);

            const string sql = @"
        SELECT COUNT(*)
        FROM media_files
        WHERE category_name = @CategoryName;
    ";

            return await connection.ExecuteScalarAsync<int>(
                sql,
                new
                {
                    CategoryName = categoryName
                });
        }
        /// <summary>
        /// Clears the category from media rows and deletes the category row inside one transaction,
        /// and returns only the number of category rows deleted. The category is deleted by id when
        /// categoryId is positive and by name otherwise, but media rows are cleared only by name. A
        /// caller that passes an id should therefore also pass that category's name, because with a
        /// blank name no media rows are touched.
        /// </summary>
        public async Task<int> DeleteCategoryAsync(
            int categoryId,
            string categoryName,
            bool clearMediaFilesCategory = true)
        {
            // With an id of 0 or below and a blank name there is nothing to delete, so 0 is
            // returned without opening a connection.
            if (categoryId <= 0 && string.IsNullOrWhiteSpace(categoryName))
            {
                return 0;
            }

            await using var connection = new MySqlConnection(_connectionString);

            // The connection is opened explicitly because BeginTransactionAsync needs an open
            // connection; Dapper leaves an already open connection open, so both statements share
            // it.
            await connection.OpenAsync();

            await using var transaction = await connection.BeginTransactionAsync();

            try
            {
                if (clearMediaFilesCategory &&
                    !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Cleared media rows get the same default colour that the category table and
                    // EnsureCategoryExistsAsync use, not the deleted category's colour.
                    const string clearMediaSql = @"
                UPDATE media_files
                SET
                    category_name = '',
                    category_color = '#4DBDE8'
                WHERE category_name = @CategoryName;
            ";

                    await connection.ExecuteAsync(
                        clearMediaSql,
                        new
                        {
                            CategoryName = categoryName
                        },
                        transaction);
                }

                const string deleteSql = @"
                DELETE FROM media_categories
                WHERE id = @Id;
            ";

                const string deleteByNameSql = @"
                DELETE FROM media_categories
                WHERE name = @Name;
            ";

                var sql =
                    categoryId > 0 ?
                    deleteSql :
                    deleteByNameSql;

                // The cast to object lets the conditional choose between two different anonymous
                // types. The transaction must be passed because MySqlConnector requires commands
                // on a connection with an active transaction to carry it.
                var deletedRows =
                    await connection.ExecuteAsync(
                        sql,
                        categoryId > 0 ?
                        (object)new { Id = categoryId } :
                        new { Name = categoryName },
                        transaction);

                await transaction.CommitAsync();

                return deletedRows;
            }
            catch
            {
                // Rolling back undoes the media update when the delete fails, and throw rethrows
                // the original exception to the caller.
                await transaction.RollbackAsync();
                throw;
            }
        }

        public async Task SaveCategoryAsync(MediaCategory category)
        {
            await using var connection = new MySqlConnection(_connectionString);

            // NULLIF(@Id, 0) sends NULL for a new category, so AUTO_INCREMENT assigns the id. A
            // duplicate on either the id or the unique name turns the insert into an update. For
            // example, saving Id 0 with an existing name such as News overwrites that row's
            // colour, logo type and flags instead of adding a second row.
            var sql = @"
                INSERT INTO media_categories
                (
                    id,
                    name,
                    color,
                    logo_type,
                    live_logo_enabled,
                    news_ticker_enabled
                )
                VALUES
                (
                    NULLIF(@Id, 0),
                    @Name,
                    @Color,
                    @LogoType,
                    @LiveLogoEnabled,
                    @NewsTickerEnabled
                )
                ON DUPLICATE KEY UPDATE
                    name = VALUES(name),
                    color = VALUES(color),
                    logo_type = VALUES(logo_type),
                    live_logo_enabled = VALUES(live_logo_enabled),
                    news_ticker_enabled = VALUES(news_ticker_enabled),
                    updated_at = CURRENT_TIMESTAMP;
            ";

            // LogoType falls back to normal when blank, and any flag value other than false is
            // stored as 1.
            await connection.ExecuteAsync(
                sql,
                new
                {
                    category.Id,
                    category.Name,
                    category.Color,
                    LogoType = string.IsNullOrWhiteSpace(category.LogoType) ? "normal" : category.LogoType,
                    LiveLogoEnabled = category.LiveLogoEnabled != false ? 1 : 0,
                    NewsTickerEnabled = category.NewsTickerEnabled != false ? 1 : 0
                });

            // This step runs after the upsert, on its own connection and outside any transaction,
            // so if it fails the category row stays saved. It recolours only media rows that carry
            // the saved name; media rows that still hold an old name are handled by
            // UpdateMediaFilesCategoryNameAsync.
            await UpdateCategoryColorInMediaFilesAsync(
                category.Name,
                category.Color);
        }

        public async Task<int> AssignFolderVideosToCategoryAsync(
            string folderPath,
            string categoryName,
            string categoryColor)
        {
            // A blank folder or category name returns 0 without touching the database.
            if (string.IsNullOrWhiteSpace(folderPath) ||
                string.IsNullOrWhiteSpace(categoryName))
            {
                return 0;
            }

            await using var connection =
                new MySqlConnection(_connectionString);

            // Example: " D:\Media\News\ " becomes "D:/Media/News". That matches the exact path and
            // anything under D:/Media/News/, but not D:/Media/NewsArchive.
            var normalizedFolderPath =
                folderPath
                    .Trim()
                    .Replace('\\', '/')
                    .TrimEnd('/');

            // Inside a MySQL string literal, '\\' is one escaped backslash under the default SQL
            // mode, so REPLACE compares paths with every backslash turned into a slash. Every
            // media row below the folder is updated, whatever its media type.
            const string sql = @"
        UPDATE media_files
        SET
            category_name = @CategoryName,
            category_color = @CategoryColor
        WHERE
            REPLACE(file_path, '\\', '/') = @FolderPath
            OR REPLACE(file_path, '\\', '/') LIKE CONCAT(@FolderPath, '/%');
    ";

            return await connection.ExecuteAsync(
                sql,
                new
                {
                    FolderPath = normalizedFolderPath,
                    CategoryName = categoryName,
                    CategoryColor = categoryColor
                });
        }


        // =========================================================
        // Kategori tablosu güvence
        // =========================================================
        public async Task EnsureCategoryTableAsync()
        {
            await using var connection =
                new MySqlConnection(_connectionString);

            // CREATE TABLE IF NOT EXISTS does nothing when the table already exists, so its column
            // list cannot add columns to an existing table; the calls below add them instead.
            const string sql = @"
                CREATE TABLE IF NOT EXISTS media_categories (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    name VARCHAR(150) NOT NULL UNIQUE,
                    color VARCHAR(20) NOT NULL DEFAULT '#4DBDE8',
                    logo_type VARCHAR(20) DEFAULT 'normal',
                    live_logo_enabled TINYINT(1) NOT NULL DEFAULT 0,
                    news_ticker_enabled TINYINT(1) NOT NULL DEFAULT 0,
                    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
                );
            ";

            await connection.ExecuteAsync(sql);

            // Eski tablolarda bu kolonlar yoksa ekle
            await AddColumnIfNotExistsAsync(
                connection,
                "media_categories",
                "logo_type",
                "VARCHAR(20) DEFAULT 'normal' AFTER color");

            // Each AFTER clause names the column added by the previous call, so these three calls
            // must stay in this order for a table that lacks all of them.
            await AddColumnIfNotExistsAsync(
                connection,
                "media_categories",
                "live_logo_enabled",
                "TINYINT(1) NOT NULL DEFAULT 0 AFTER logo_type");

            await AddColumnIfNotExistsAsync(
                connection,
                "media_categories",
                "news_ticker_enabled",
                "TINYINT(1) NOT NULL DEFAULT 0 AFTER live_logo_enabled");
        }


        private async Task AddColumnIfNotExistsAsync(
            MySqlConnection connection,
            string tableName,
            string columnName,
            string columnDefinition)
        {
            // The check looks only in the database selected by the connection string, so a table
            // with the same name in another schema is ignored.
            var checkSql = @"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @TableName
                  AND COLUMN_NAME = @ColumnName;
            ";

            var exists = await connection.ExecuteScalarAsync<int>(
                checkSql,
                new
                {
                    TableName = tableName,
                    ColumnName = columnName
                });

            if (exists > 0)
            {
                return;
            }

            // The table, column and definition are written into the DDL text because identifiers
            // cannot be bound as parameters; every call in this class passes fixed literals.
            var alterSql = $@"
                ALTER TABLE {tableName}
                ADD COLUMN {columnName} {columnDefinition};
            ";

            await connection.ExecuteAsync(alterSql);
        }
        public async Task UpdateCategoryColorInMediaFilesAsync(
            string categoryName,
            string categoryColor)
        {
            await using var connection =
                new MySqlConnection(_connectionString);

            // A blank name is not rejected here, unlike in the rename method, so an empty name
            // recolours media rows whose category name is empty.
            var sql = @"
                UPDATE media_files
                SET category_color = @CategoryColor
                WHERE category_name = @CategoryName;
            ";

            await connection.ExecuteAsync(sql, new
            {
                CategoryName = categoryName,
                CategoryColor = categoryColor
            });
        }

        public async Task UpdateMediaFilesCategoryNameAsync(
            string oldCategoryName,
            string newCategoryName,
            string newCategoryColor)
        {
            // Both names must be non-blank, or nothing changes. Only media rows are rewritten; the
            // category table is left untouched.
            if (string.IsNullOrWhiteSpace(oldCategoryName) ||
                string.IsNullOrWhiteSpace(newCategoryName))
            {
                return;
            }

            await using var connection =
                new MySqlConnection(_connectionString);

            var sql = @"
                UPDATE media_files
                SET
                    category_name = @NewCategoryName,
                    category_color = @NewCategoryColor
                WHERE category_name = @OldCategoryName;
            ";

            await connection.ExecuteAsync(sql, new
            {
                OldCategoryName = oldCategoryName,
                NewCategoryName = newCategoryName,
                NewCategoryColor = newCategoryColor
            });
        }
        public async Task EnsureCategoryExistsAsync(
            string categoryName,
            string categoryColor = "#4DBDE8")
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return;
            }

            await using var connection = new MySqlConnection(_connectionString);

            // Inserts the name with the given colour, logo type normal and both flags set to 0. If
            // the unique name already exists, the update name = VALUES(name) leaves that row's
            // colour and flags as they were, so repeated calls create no duplicates.
            var sql = @"
                INSERT INTO media_categories
                (
                    name,
                    color,
                    logo_type,
                    live_logo_enabled,
                    news_ticker_enabled
                )
                VALUES
                (
                    @Name,
                    @Color,
                    'normal',
                    0,
                    0
                )
                ON DUPLICATE KEY UPDATE
                    name = VALUES(name);
            ";

            await connection.ExecuteAsync(
                sql,
                new
                {
                    Name = categoryName,
                    Color = categoryColor
                });
        }
    }
}
