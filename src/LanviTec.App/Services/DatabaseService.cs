/*
 * Reads and writes media-file and category rows in a MySQL database through Dapper, using one
 * short-lived connection per call built from a connection string that is recomputed on every
 * access. Media rows store a copy of their category's name and color, so category writes (save,
 * rename, delete, folder assignment) are followed by UPDATEs on media_files that keep those copies
 * in step. Reads recover CategoryId by joining categories on trimmed, case-insensitive name, and
 * yield 0 when nothing matches. The category queries select logo_type and two flag columns that
 * EnsureCategoryTableAsync adds to older tables, so on such databases it must run before them.
 */
using Dapper;

using LanviTec.App.Core.Runtime;
using LanviTec.App.Core.Logging;
using LanviTec.App.Models;

using MySqlConnector;

namespace LanviTec.App.Services;

/// <summary>
/// Has no mutable fields. Every method opens and disposes its own connection, so no connection or
/// transaction is shared between calls.
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// An expression-bodied property, so each access rebuilds the string and picks up the current
    /// RuntimeEnvironment.ActiveDbPort. A port change applies to the next call without recreating
    /// the service. The connect timeout is 10 s and the default command timeout is 30 s.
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
        // The connection is left closed here. Dapper opens it for the query and closes it again,
        // and await using disposes it when the method returns.
        await using var connection = new MySqlConnection(_connectionString);

        // Column aliases map snake_case columns onto MediaFile properties by name, and caspar_name
        // becomes EngineName. COALESCE turns a failed category match into CategoryId 0. Name and
        // color still come from the media row itself, not from the category.
        const string sql = """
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
            """;

        var files = await connection.QueryAsync<MediaFile>(sql);

        return files.ToList();
    }

    public async Task InsertOrUpdateMediaFileAsync(MediaFile media)
    {
        await using var connection = new MySqlConnection(_connectionString);

        // Upsert: when the insert collides with a primary or unique key of media_files, the listed
        // columns are overwritten and updated_at is refreshed. file_path is absent from the update
        // list, so the existing row keeps its path.
        const string sql = """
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
            """;

        // Dapper binds each @Name placeholder to the same-named MediaFile property. Id is never
        // sent, so the database assigns or keeps the row id.
        await connection.ExecuteAsync(sql, media);
    }

    public async Task<int> UpdateMediaThumbnailPathAsync(string filePath, string thumbnailPath)
    {
        // A blank path returns 0 without opening a connection.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return 0;
        }

        await using var connection = new MySqlConnection(_connectionString);

        // Matching is exact on file_path, so the caller's path must use the same separators and
        // casing as the stored value. The returned int is the affected-row count reported by the
        // server.
        const string sql = @"
UPDATE media_files
SET thumbnail_path = @thumbnailPath
WHERE file_path = @filePath;";

        return await connection.ExecuteAsync(sql, new
        {
            filePath,
            thumbnailPath
        });
    }
    public async Task<int> DeleteMediaFileByPathAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return 0;
        }

        await using var connection = new MySqlConnection(_connectionString);

        const string sql = """
        DELETE FROM media_files
        WHERE file_path = @FilePath;
    """;

        return await connection.ExecuteAsync(sql, new
        {
            FilePath = filePath
        });
    }
    /// <summary>
    /// Returns every media row stored at the root itself or anywhere beneath it. Stored paths may
    /// use either backslashes or forward slashes.
    /// </summary>
    public async Task<List<MediaFile>> GetMediaFilesUnderRootAsync(string rootFolder)
    {
        await using var connection = new MySqlConnection(_connectionString);

        var normalizedRoot = NormalizeRootFolderForDatabase(rootFolder);

        // Example: rootFolder " D:\Media\ " normalizes to "D:\Media". rootBackslash becomes
        // "D:\Media\" and rootSlash becomes "D:/Media/". The trailing separator keeps
        // "D:\Media2\a.mp4" from matching. A blank root gives "\" and "/", which match paths that
        // begin with a separator.
        var rootBackslash = normalizedRoot.TrimEnd('\\', '/') + "\\";
        var rootSlash = normalizedRoot.Replace("\\", "/").TrimEnd('/') + "/";

        // There are three alternatives: an exact match on the root, a literal prefix match against
        // the backslash form, and a prefix match after CHAR(92), a backslash, is replaced by '/'
        // in the stored path. LEFT with CHAR_LENGTH compares characters literally, so '%' or '_'
        // in a path has no wildcard meaning.
        const string sql = """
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
    """;

        var rows = await connection.QueryAsync<MediaFile>(
            sql,
            new
            {
                Root = normalizedRoot,
                RootBackslash = rootBackslash,
                RootSlash = rootSlash
            });

        return rows.ToList();
    }

    /// <summary>
    /// Uses the same root filter as GetMediaFilesUnderRootAsync, so it deletes exactly the rows
    /// that method would return, and it returns their count.
    /// </summary>
    public async Task<int> DeleteMediaFilesUnderRootAsync(string rootFolder)
    {
        await using var connection = new MySqlConnection(_connectionString);

        var normalizedRoot = NormalizeRootFolderForDatabase(rootFolder);

        var rootBackslash = normalizedRoot.TrimEnd('\\', '/') + "\\";
        var rootSlash = normalizedRoot.Replace("\\", "/").TrimEnd('/') + "/";

        const string sql = """
        DELETE FROM media_files
        WHERE
            file_path = @Root
            OR LEFT(file_path, CHAR_LENGTH(@RootBackslash)) = @RootBackslash
            OR LEFT(REPLACE(file_path, CHAR(92), '/'), CHAR_LENGTH(@RootSlash)) = @RootSlash;
    """;

        return await connection.ExecuteAsync(
            sql,
            new
            {
                Root = normalizedRoot,
                RootBackslash = rootBackslash,
                RootSlash = rootSlash
            });
    }

    /// <summary>
    /// Trims surrounding whitespace, then all trailing separators, but leaves inner separators
    /// untouched. For example "E:\Clips\\ " becomes "E:\Clips". Null or whitespace becomes "".
    /// </summary>
    private string NormalizeRootFolderForDatabase(string rootFolder)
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

        // COALESCE supplies values for NULL columns: logo type 'normal', live logo off, and news
        // ticker on (1). The news ticker default differs from the table default of 0 used by
        // EnsureCategoryTableAsync.
        const string sql = """
                SELECT
                    id AS Id,
                    name AS Name,
                    color AS Color,
                    COALESCE(logo_type, 'normal') AS LogoType,
                    COALESCE(live_logo_enabled, 0) AS LiveLogoEnabled,
                    COALESCE(news_ticker_enabled, 1) AS NewsTickerEnabled
                FROM media_categories
                ORDER BY name ASC;
            """;

        var categories = await connection.QueryAsync<MediaCategory>(sql);

        return categories.ToList();
    }

    public async Task<int> CountMediaFilesByCategoryNameAsync(string categoryName)
    {
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            return 0;
        }

        await using var connection = new MySqlConnection(_connectionString);

        // An exact, untrimmed comparison, unlike the trimmed, case-insensitive join used by the
        // media reads.
        const string sql = """
        SELECT COUNT(*)
        FROM media_files
        WHERE category_name = @CategoryName;
    """;

        return await connection.ExecuteScalarAsync<int>(
            sql,
            new { CategoryName = categoryName });
    }

    /// <summary>
    /// Returns 0 without touching the database when neither a positive id nor a nonblank name is
    /// given. When both are given, media rows are cleared by name but the category row is deleted
    /// by id, so the two must describe the same category.
    /// </summary>
    public async Task<int> DeleteCategoryAsync(
        int categoryId,
        string categoryName,
        bool clearMediaFilesCategory = true)
    {
        if (categoryId <= 0 && string.IsNullOrWhiteSpace(categoryName))
        {
            return 0;
        }

        await using var connection = new MySqlConnection(_connectionString);

        // Dapper can run on a closed connection, but a transaction needs an open one. So the
        // connection is opened explicitly before BeginTransactionAsync.
        await connection.OpenAsync();

        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Detaches media rows first by blanking their category name and resetting the color to
            // '#4DBDE8', the table's default category color. This happens inside the same
            // transaction as the delete, so both changes commit or neither does.
            if (clearMediaFilesCategory && !string.IsNullOrWhiteSpace(categoryName))
            {
                const string clearSql = """
                UPDATE media_files
                SET
                    category_name = '',
                    category_color = '#4DBDE8'
                WHERE category_name = @CategoryName;
            """;

                await connection.ExecuteAsync(
                    clearSql,
                    new { CategoryName = categoryName },
                    transaction);
            }

            string deleteSql;
            object parameters;

            // A positive id takes precedence. The name is used for the delete only when the id is
            // 0 or negative.
            if (categoryId > 0)
            {
                deleteSql = """
                DELETE FROM media_categories
                WHERE id = @Id;
            """;

                parameters = new
                {
                    Id = categoryId
                };
            }
            else
            {
                deleteSql = """
                DELETE FROM media_categories
                WHERE name = @Name;
            """;

                parameters = new
                {
                    Name = categoryName
                };
            }

            var deletedRows = await connection.ExecuteAsync(
                deleteSql,
                parameters,
                transaction);

            await transaction.CommitAsync();

            // This counts only deleted category rows. It can be 0 while the media-row clearing
            // above still committed.
            return deletedRows;
        }
        catch
        {
            // Any failure in either statement undoes both, and the original exception is rethrown
            // to the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task SaveCategoryAsync(MediaCategory category)
    {
        await using var connection = new MySqlConnection(_connectionString);

        // NULLIF turns Id 0 into NULL so AUTO_INCREMENT assigns a new id. A nonzero id collides
        // with the primary key and updates that row. A new category whose name already exists
        // collides on the UNIQUE name and updates the existing row instead. The new id is not
        // written back to category.Id.
        const string sql = """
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
            """;

        // Booleans are sent as 1/0 for the TINYINT columns, and a blank LogoType is stored as
        // "normal".
        await connection.ExecuteAsync(sql, new
        {
            category.Id,
            category.Name,
            category.Color,
            LogoType = string.IsNullOrWhiteSpace(category.LogoType) ? "normal" : category.LogoType,
            LiveLogoEnabled = category.LiveLogoEnabled ? 1 : 0,
            NewsTickerEnabled = category.NewsTickerEnabled ? 1 : 0
        });

        // Runs on its own connection after the upsert has completed, outside any transaction. If
        // it fails, the category change is kept while media rows keep their old color. Only media
        // rows already carrying category.Name are recolored.
        await UpdateCategoryColorInMediaFilesAsync(
            category.Name,
            category.Color);
    }
    public async Task<int> AssignFolderVideosToCategoryAsync(
    string folderPath,
    string categoryName,
    string categoryColor)
    {
        if (string.IsNullOrWhiteSpace(folderPath) ||
            string.IsNullOrWhiteSpace(categoryName))
        {
            return 0;
        }

        await using var connection = new MySqlConnection(_connectionString);

        // Example: " C:\Videos\News\ " becomes "C:/Videos/News". That value matches a row stored
        // as exactly that folder, or any path under "C:/Videos/News/" once its backslashes are
        // turned into slashes.
        var normalizedFolderPath = folderPath
            .Trim()
            .Replace('\\', '/')
            .TrimEnd('/');

        // The raw string passes '\\' through unchanged, and MySQL's default escape handling reads
        // it as a single backslash. REPLACE therefore converts stored backslashes to '/' before
        // comparing against the normalized folder.
        const string sql = """
        UPDATE media_files
        SET
            category_name = @CategoryName,
            category_color = @CategoryColor
        WHERE
            REPLACE(file_path, '\\', '/') = @FolderPath
            OR REPLACE(file_path, '\\', '/') LIKE CONCAT(@FolderPath, '/%');
    """;

        var affectedRows = await connection.ExecuteAsync(
            sql,
            new
            {
                FolderPath = normalizedFolderPath,
                CategoryName = categoryName,
                CategoryColor = categoryColor
            });

        return affectedRows;
    }

    public async Task EnsureCategoryTableAsync()
    {
        await using var connection = new MySqlConnection(_connectionString);

        // On a fresh database this creates every column at once. When the table already exists it
        // does nothing, which is why the column checks below follow.
        const string sql = """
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
            """;

        await connection.ExecuteAsync(sql);

        // Eski veritabanlarından gelen kullanıcılarda tablo zaten olduğu için
        // eksik sütunları elle oluşturuyoruz.
        await AddColumnIfNotExistsAsync(connection, "media_categories", "logo_type",
            "VARCHAR(20) DEFAULT 'normal' AFTER color");

        // The order of these calls matters, because each AFTER clause names the column added by
        // the previous call.
        await AddColumnIfNotExistsAsync(connection, "media_categories", "live_logo_enabled",
            "TINYINT(1) NOT NULL DEFAULT 0 AFTER logo_type");

        await AddColumnIfNotExistsAsync(connection, "media_categories", "news_ticker_enabled",
            "TINYINT(1) NOT NULL DEFAULT 0 AFTER live_logo_enabled");
    }

    private async Task AddColumnIfNotExistsAsync(
        MySqlConnection connection,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        // DATABASE() limits the check to the schema named in the connection string. This keeps a
        // same-named table in another schema from counting.
        const string checkSql = """
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @TableName
                  AND COLUMN_NAME = @ColumnName;
            """;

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

        // Identifiers cannot be bound as parameters, so the table name, column name and definition
        // are interpolated into the statement. Each call in this class passes fixed literals.
        var alterSql = $"""
                ALTER TABLE {tableName}
                ADD COLUMN {columnName} {columnDefinition};
            """;

        await connection.ExecuteAsync(alterSql);
    }
    public async Task UpdateCategoryColorInMediaFilesAsync(
    string categoryName,
    string categoryColor)
    {
        await using var connection = new MySqlConnection(_connectionString);

        // This method has no blank-name guard. An empty name matches media rows whose
        // category_name is '', such as those cleared by DeleteCategoryAsync. A null name matches
        // nothing, because a comparison with NULL is never true.
        const string sql = """
                UPDATE media_files
                SET category_color = @CategoryColor
                WHERE category_name = @CategoryName;
            """;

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
        // Does nothing if either name is blank. This propagates a category rename to media rows by
        // exact old name, and sets their color in the same statement.
        if (string.IsNullOrWhiteSpace(oldCategoryName) ||
            string.IsNullOrWhiteSpace(newCategoryName))
        {
            return;
        }

        await using var connection = new MySqlConnection(_connectionString);

        const string sql = """
                UPDATE media_files
                SET
                    category_name = @NewCategoryName,
                    category_color = @NewCategoryColor
                WHERE category_name = @OldCategoryName;
            """;

        await connection.ExecuteAsync(sql, new
        {
            OldCategoryName = oldCategoryName,
            NewCategoryName = newCategoryName,
            NewCategoryColor = newCategoryColor
        });
    }
    public async Task EnsureCategoryExistsAsync(string categoryName, string categoryColor = "#4DBDE8")
    {
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            return;
        }

        await using var connection = new MySqlConnection(_connectionString);

        // Creates the category with default logo settings and both flags off. If the name already
        // exists on the UNIQUE key, name = VALUES(name) leaves the row as it was. The existing
        // color and flags are kept, and categoryColor applies only to newly created rows.
        const string sql = """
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
            """;

        await connection.ExecuteAsync(sql, new
        {
            Name = categoryName,
            Color = categoryColor
        });
    }
}
