/*
 * Keeps every piece of interface text in one fixed table that maps a key to a Russian and English
 * pair. LauncherLanguage reads the table through its indexer and takes whichever half matches the
 * active code. Many entries are composite format strings whose {0}, {1} and {2} placeholders
 * LauncherLanguage.Format fills with the active culture. In UptimeCountdown, {1:00} pads the hour
 * count to two digits, so 3 days and 5 hours renders as "3 d 05 h". Counted phrases come as One,
 * Few and Many variants, and Plural chooses among them.
 */
using System.Collections.Generic;

namespace Elnolix.Launcher.Services
{
    /// <summary>
    /// Being internal and static, the table is built once and can be reached only from this
    /// assembly.
    /// </summary>
    internal static class LauncherStrings
    {
        /// <summary>
        /// The index-initializer syntax assigns through the dictionary indexer, so a repeated key
        /// does not throw: the later pair silently replaces the earlier one. Keys use the default
        /// case-sensitive comparer, so "play" would not find "Play". Mixed-case and all-capital
        /// forms, such as Play and PlayUpper, are therefore separate entries. Both halves of a pair
        /// should use the same placeholder indexes. If a text refers to an index that the caller
        /// did not pass, string.Format throws FormatException.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, (string Russian, string English)> Values = new Dictionary<string, (string Russian, string English)>
        {
            // In English, Plural picks the One text only when the count is exactly 1 and the Many
            // text otherwise, so the English Few texts are never chosen by it. Some counted
            // variants, such as UptimeOne and UptimeMany, contain no placeholder and never show
            // the number themselves. The \n sequences in FolderMissing and ManifestCreated start
            // new lines in the displayed message.
            ["Register"] = ("Регистрация", "Register"), ["RegisterUpper"] = ("РЕГИСТРАЦИЯ", "REGISTER"),
            ["Minimize"] = ("Свернуть", "Minimize"), ["Close"] = ("Закрыть", "Close"),
            ["HeroTagline"] = ("ТВОЙ МИР. ТВОЯ ИСТОРИЯ.", "YOUR WORLD. YOUR STORY."),
            ["News"] = ("НОВОСТИ", "NEWS"), ["AllNews"] = ("Все новости", "All news"), ["AllNewsUpper"] = ("ВСЕ НОВОСТИ", "ALL NEWS"),
            ["Server"] = ("СЕРВЕР", "SERVER"), ["Refresh"] = ("Обновить статус", "Refresh status"), ["RefreshServer"] = ("Обновить статус сервера", "Refresh server status"),
            ["Latency"] = ("Задержка до сервера", "Server latency"), ["Ping"] = ("Пинг", "Ping"),
            ["Settings"] = ("Настройки", "Settings"), ["Play"] = ("Играть", "Play"), ["SettingsEyebrow"] = ("ПАРАМЕТРЫ", "PREFERENCES"),
            ["Game"] = ("ИГРА", "GAME"), ["Resolution"] = ("Разрешение экрана", "Screen resolution"), ["WindowMode"] = ("Оконный режим", "Windowed mode"),
            ["SoundEffects"] = ("Звуковые эффекты", "Sound effects"), ["Music"] = ("Музыка", "Music"),
            ["Launcher"] = ("ЛАУНЧЕР", "LAUNCHER"), ["AfterLaunch"] = ("После запуска игры", "After starting the game"), ["Animations"] = ("Анимация фона", "Background animation"),
            ["MaintenanceTools"] = ("Обслуживание", "Maintenance"), ["RepairHint"] = ("Сверить файлы игры с сервером обновлений и докачать повреждённые", "Compare game files with the update server and download damaged files again"),
            ["Repair"] = ("Проверить и восстановить файлы игры", "Verify and repair game files"), ["OpenFolder"] = ("Открыть папку игры", "Open game folder"),
            ["DefenderHint"] = ("Если Защитник Windows удаляет или блокирует Main.exe — добавьте папку игры в исключения (Windows попросит подтверждение)", "If Microsoft Defender removes or blocks Main.exe, add the game folder to its exclusions. Windows will ask for confirmation."),
            ["Defender"] = ("Добавить папку в исключения Защитника", "Add game folder to Defender exclusions"), ["Done"] = ("Готово", "Done"), ["DoneUpper"] = ("ГОТОВО", "DONE"),
            ["SaveHint"] = ("Параметры игры сохраняются сразу и применяются при следующем запуске клиента.", "Game settings are saved immediately and take effect the next time you start the game."),
            ["Language"] = ("Язык лаунчера", "Launcher language"), ["Volume"] = ("Громкость", "Volume"),
            ["Preparing"] = ("Подготовка…", "Preparing…"), ["PlayUpper"] = ("ИГРАТЬ", "PLAY"), ["UpdatingUpper"] = ("ОБНОВЛЕНИЕ", "UPDATING"),
            ["LaunchingUpper"] = ("ЗАПУСК", "LAUNCHING"), ["Online"] = ("ОНЛАЙН", "ONLINE"), ["Maintenance"] = ("ТЕХРАБОТЫ", "MAINTENANCE"), ["Offline"] = ("ОФФЛАЙН", "OFFLINE"),
            ["NoData"] = ("НЕТ ДАННЫХ", "NO DATA"), ["Checking"] = ("ПРОВЕРКА", "CHECKING"), ["GameReady"] = ("Игра готова к запуску", "Ready to play"),
            ["PressPlay"] = ("Нажмите «Играть», чтобы войти в мир ELNOLIX", "Select Play to enter the world of ELNOLIX"), ["GameMissing"] = ("Не найден {0}", "{0} is missing"),
            ["GameLocation"] = ("Положите лаунчер в папку с игрой (рядом с {0})", "Place the launcher in the game folder, next to {0}"),
            ["VerifyingIntegrity"] = ("Проверка целостности файлов…", "Verifying game files…"), ["CheckingUpdates"] = ("Проверка обновлений…", "Checking for updates…"),
            ["ConnectingUpdates"] = ("Подключение к серверу обновлений", "Connecting to the update server"),
            ["UpdateServerUnavailable"] = ("Сервер обновлений недоступен", "Update server unavailable"), ["RetryConnection"] = ("Проверка файлов не завершена — повторите подключение", "File verification did not finish. Try reconnecting."), ["Retry"] = ("Повторить", "Retry"),
            ["LauncherUpdating"] = ("Обновление лаунчера…", "Updating the launcher…"), ["RestartSoon"] = ("Перезапуск через мгновение", "Restarting shortly"),
            ["AdminRequired"] = ("Нужны права администратора", "Administrator permissions required"), ["WriteProtected"] = ("Папка игры защищена от записи — обновление не установлено", "The game folder is write-protected. The update was not installed."),
            ["RunAsAdmin"] = ("Запустить от администратора", "Run as administrator"), ["CloseGameForUpdate"] = ("Закройте игру, чтобы завершить обновление", "Close the game to finish the update"),
            ["LockedOne"] = ("{0} файл занят запущенной игрой", "The game is using {0} file"), ["LockedFew"] = ("{0} файла заняты запущенной игрой", "The game is using {0} files"), ["LockedMany"] = ("{0} файлов заняты запущенной игрой", "The game is using {0} files"),
            ["UpdateIncomplete"] = ("Обновление не завершено", "Update did not finish"), ["FailedOne"] = ("Не удалось загрузить {0} файл", "Could not download {0} file"),
            ["FailedFew"] = ("Не удалось загрузить {0} файла", "Could not download {0} files"), ["FailedMany"] = ("Не удалось загрузить {0} файлов", "Could not download {0} files"),
            ["VerificationIncomplete"] = ("Проверка файлов не завершена", "File verification did not finish"), ["RetryUpdate"] = ("Повторите обновление", "Run the update again"),
            ["UpdateInstalled"] = ("Обновление установлено", "Update installed"), ["UpdatedOne"] = ("Обновлён {0} файл · {1}", "Updated {0} file · {1}"),
            ["UpdatedFew"] = ("Обновлено {0} файла · {1}", "Updated {0} files · {1}"), ["UpdatedMany"] = ("Обновлено {0} файлов · {1}", "Updated {0} files · {1}"),
            ["VerificationPassed"] = ("Проверка завершена — все файлы в порядке", "Verification complete. All files passed."),
            ["FilesCurrent"] = ("Все файлы игры актуальны", "All game files are up to date"), ["ScanningFiles"] = ("Проверка файлов игры", "Checking game files"),
            ["ScanProgress"] = ("{0} из {1} · {2}", "{0} of {1} · {2}"), ["Downloading"] = ("Загрузка обновления · {0} из {1}", "Downloading update · {0} of {1}"),
            ["DownloadProgress"] = ("{0} · {1} из {2}", "{0} · {1} of {2}"), ["Installing"] = ("Установка обновления…", "Installing the update…"),
            ["VerifyingDownload"] = ("Проверка загруженных файлов", "Verifying downloaded files"), ["StartingGame"] = ("Запуск игры…", "Starting the game…"),
            ["ConfirmGameLaunch"] = ("Подтвердите запуск, если Windows попросит разрешение", "If Windows asks for permission, confirm to start the game"), ["GameStarted"] = ("Игра запущена", "Game started"),
            ["HappyHunting"] = ("Удачной охоты в мире ELNOLIX!", "Happy hunting in ELNOLIX!"), ["GameMissingHint"] = ("Файл мог удалить антивирус — проверьте карантин или файлы игры в настройках", "Check your antivirus quarantine or verify the game files in Settings"),
            ["LaunchCancelled"] = ("Запуск отменён", "Launch canceled"), ["GameExited"] = ("Игра закрылась сразу после запуска", "The game closed immediately after starting"),
            ["ExitCode"] = ("Код {0}. Проверьте антивирус или файлы игры (Настройки → Проверить файлы)", "Exit code {0}. Check your antivirus or verify the game files in Settings."), ["LaunchFailed"] = ("Не удалось запустить игру", "Could not start the game"),
            ["ServerAddressMissing"] = ("Адрес сервера не найден", "Server address not found"), ["ServerUnavailable"] = ("Сервер сейчас недоступен. Попробуйте зайти чуть позже.", "The server is unavailable. Try again in a little while."),
            ["ServerMaintenance"] = ("Идут технические работы. Серверы скоро вернутся.", "Maintenance is in progress. The servers will be back soon."), ["Milliseconds"] = ("{0} мс", "{0} ms"),
            ["LoadHigh"] = ("Высокая загрузка", "High load"), ["LoadMedium"] = ("Средняя загрузка", "Moderate load"), ["LoadLow"] = ("Свободно", "Low load"),
            ["ServerTime"] = ("Время сервера", "Server time"), ["ServerTimeHint"] = ("Время сервера ({0}) — по нему идут ивенты", "Scheduled events use server time ({0})"),
            ["MoscowTime"] = ("МСК", "MSK"), ["ServerOpening"] = ("Открытие сервера: {0} ({1})", "Server opening: {0} ({1})"), ["UptimeOne"] = ("День в строю", "Day online"), ["UptimeFew"] = ("Дня в строю", "Days online"), ["UptimeMany"] = ("Дней в строю", "Days online"), ["UptimeCountdown"] = ("{0} д {1:00} ч", "{0} d {1:00} h"), ["UntilOpening"] = ("До открытия", "Until opening"),
            ["Home"] = ("Главная", "Home"), ["About"] = ("О сервере", "About"), ["Rates"] = ("Рейты", "Rates"), ["Rankings"] = ("Рейтинги", "Rankings"), ["Vk"] = ("ВКонтакте", "VK"),
            ["ComingSoon"] = ("Раздел скоро откроется — следите за новостями", "This section will open soon. Check the news for updates."), ["BrowserFailed"] = ("Не удалось открыть браузер", "Could not open the browser"), ["ConfirmWindows"] = ("Подтвердите запрос Windows…", "Confirm the Windows prompt…"),
            ["DefenderAdded"] = ("Папка игры добавлена в исключения Защитника", "Game folder added to Defender exclusions"), ["ActionCancelled"] = ("Действие отменено", "Action canceled"), ["DefenderFailed"] = ("Не удалось изменить настройки Защитника", "Could not change Defender settings"),
            ["UpdateOnRestart"] = ("Лаунчер обновится при следующем запуске", "The launcher will update the next time it starts"), ["CurrentClientPlayable"] = ("Можно играть на текущей версии клиента", "You can play with the current version of the game"),
            ["TrayHint"] = ("Лаунчер работает в трее. Двойной щелчок — открыть.", "The launcher is in the system tray. Double-click to open it."), ["OpenLauncher"] = ("Открыть лаунчер", "Open launcher"), ["Exit"] = ("Выход", "Exit"),
            ["SelfUpdateFailed"] = ("Не удалось обновить лаунчер — он продолжит работу в текущей версии", "The launcher could not update and will keep running on the current version"), ["ElevatedCancelled"] = ("Запуск от имени администратора отменён", "Restart as administrator canceled"), ["RestartFailed"] = ("Не удалось перезапустить лаунчер", "Could not restart the launcher"), ["LauncherUpdated"] = ("Лаунчер обновлён до версии {0}", "Launcher updated to version {0}"),
            ["FolderMissing"] = ("Папка не найдена:\n{0}", "Folder not found:\n{0}"), ["ManifestCreated"] = ("update.info создан.\n\nФайлов: {0}\nОбъём: {1}\nПапка: {2}", "update.info created.\n\nFiles: {0}\nSize: {1}\nFolder: {2}"), ["ManifestError"] = ("Ошибка: {0}", "Error: {0}"),
            ["CloseLauncher"] = ("Закрыть лаунчер", "Close the launcher"), ["MinimizeToTray"] = ("Свернуть в трей", "Minimize to the system tray"), ["KeepLauncherOpen"] = ("Оставить открытым", "Keep the launcher open"),
            ["ClientVersion"] = ("клиент {0}", "game client {0}"), ["NativeResolution"] = ("ваш экран", "your screen"), ["LargerResolution"] = ("больше экрана", "larger than your screen"),
            ["BytesUnit"] = ("Б", "B"), ["KilobytesUnit"] = ("КБ", "KB"), ["MegabytesUnit"] = ("МБ", "MB"), ["GigabytesUnit"] = ("ГБ", "GB"), ["KilobytesPerSecond"] = ("КБ/с", "KB/s"), ["MegabytesPerSecond"] = ("МБ/с", "MB/s"),
            ["ChestsTitle"] = ("5 новых сундуков добавлены", "5 new chests added"), ["ChestsSummary"] = ("В игру добавлено 5 дополнительных сундуков с наградами, а также новые сеты и крылья с собственной веткой крафта.", "The game has five new reward chests, plus new sets and wings with their own crafting recipes."),
            ["QuestsTitle"] = ("Квестовая система: 351 задание", "Quest system: 351 quests"), ["QuestsSummary"] = ("Полная игровая квест-система доступна для всех классов — 351 задание с наградами, включая поддержку Ancient-предметов.", "All classes have access to 351 quests with rewards, including support for Ancient items."),
            ["OfflineTitle"] = ("OffExp и OffHelper улучшены", "OffExp and OffHelper improved"), ["OfflineSummary"] = ("Оффлайн-прокачка и оффлайн-хелпер стали стабильнее, добавлена поддержка Party Search и ПКМ-перетаскивания предметов.", "Offline leveling and the offline helper are more stable. Party Search and right-click item dragging are now supported."),
            ["GameInterface"] = ("Интерфейс игры", "Game interface"), ["InterfaceRestart"] = ("Применяется при следующем запуске игры", "Takes effect the next time you start the game"), ["ClassicStyle"] = ("Классический", "Classic"), ["ClassicGoldStyle"] = ("Классика — золото", "Classic Gold"), ["VisualStyleFailed"] = ("Не удалось сохранить интерфейс. Проверьте доступ к папке игры.", "Could not save the game interface. Check access to the game folder."),
            ["GameSounds"] = ("Игровые звуки", "Game sounds"), ["GameSoundsHint"] = ("Удары, умения, шаги и звуки интерфейса", "Combat, skills, footsteps and interface sounds"), ["MusicHint"] = ("Фоновая музыка локаций", "Background music in game areas"), ["AudioSaveFailed"] = ("Не удалось сохранить звук. Проверьте настройки.", "Could not save audio settings. Check your settings."),
            ["Nvidia"] = ("Плавность (NVIDIA)", "Smoothness (NVIDIA)"), ["NvidiaAccessible"] = ("Плавность NVIDIA", "NVIDIA smoothness"), ["NvidiaHintHome"] = ("Открыть настройку плавности NVIDIA для этого клиента", "Open NVIDIA smoothness settings for this client"), ["NvidiaHintMain"] = ("Настройка совместимости NVIDIA при зависаниях окна игры", "NVIDIA compatibility settings for game window freezes"), ["NvidiaFailed"] = ("Не удалось открыть настройку NVIDIA. Проверьте файлы игры.", "Could not open NVIDIA settings. Verify the game files."),
            ["ServerCheckAfterUpdate"] = ("Проверка соединения возобновится после проверки файлов.", "The server connection check will resume after file verification."), ["ServerConnecting"] = ("Проверяем соединение с сервером…", "Checking the server connection…"), ["ServerCheckFailed"] = ("Не удалось проверить соединение с сервером. Повторите проверку.", "Could not check the server connection. Try again.")
        };
    }
}
