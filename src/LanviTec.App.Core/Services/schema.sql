-- The media database that DatabaseService and the web server's MedyaVeritabani use:
-- MariaDB on 127.0.0.1, port RuntimeEnvironment.ActiveDbPort, user root.
CREATE DATABASE IF NOT EXISTS selvabex_playout CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
USE selvabex_playout;

CREATE TABLE IF NOT EXISTS media_files (
    id INT AUTO_INCREMENT PRIMARY KEY,
    file_path VARCHAR(700) NOT NULL UNIQUE,
    file_name VARCHAR(255) NOT NULL DEFAULT '',
    caspar_name VARCHAR(700) NOT NULL DEFAULT '',
    title VARCHAR(500) NULL,
    media_type VARCHAR(20) NOT NULL DEFAULT 'video',
    duration_seconds DOUBLE NOT NULL DEFAULT 0,
    width INT NOT NULL DEFAULT 0,
    height INT NOT NULL DEFAULT 0,
    fps DOUBLE NOT NULL DEFAULT 0,
    video_codec VARCHAR(50) NULL,
    audio_codec VARCHAR(50) NULL,
    thumbnail_path VARCHAR(700) NULL,
    category_name VARCHAR(150) NULL,
    category_color VARCHAR(20) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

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
