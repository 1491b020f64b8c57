/*
 * Holds the interface and error texts in two languages and returns one by key. Each entry is a
 * two-element array, Russian first and English second, and Get picks the slot from its flag. The
 * keys include the codes passed to PreviewError elsewhere, such as serverAddress, credentials,
 * joinRejected, joinSlow, serverUnavailable and archiveHash.
 */
using System.Collections.Generic;

namespace VirgaPreview
{
    /// <summary>
    /// The class keeps no state besides the table, which is built once at type initialization. A
    /// duplicate key in the initializer would throw at that point, and every later call would then
    /// fail with TypeInitializationException.
    /// </summary>
    internal static class Words
    {
        /// <summary>
        /// Picks slot 1 when english is true and slot 0 otherwise; Get("stop", true) returns
        /// "Disconnect". An unknown key throws KeyNotFoundException and a null key throws
        /// ArgumentNullException. There is no fallback to the other language or to the key itself,
        /// so every key a caller passes must exist here.
        /// </summary>
        internal static string Get(string key, bool english)
        {
            return Text[key][english ? 1 : 0];
        }
        /// <summary>
        /// Every value must hold exactly two strings in the same order, or an English lookup throws
        /// IndexOutOfRangeException. Keys compare ordinally and case-sensitively. Some entries are
        /// composite format strings: details takes the virtual IP and the certificate end as {0}
        /// and {1}, pingOk takes an address and milliseconds, and pingFail takes an address. Both
        /// languages of an entry must keep the same placeholder numbers, so that formatting with
        /// the same arguments works in either language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]>
        {
            {"preview", new [] {"Пилот · Windows x64", "Pilot · Windows x64"}},
            {"idle", new [] {"Готово к настройке", "Ready to set up"}},
            {"first", new [] {"Введи название сети, имя и пароль из кабинета.", "Enter the network name, username and password from the dashboard."}},
            {"networkName", new [] {"Название сети", "Network name"}},
            {"loginName", new [] {"Имя устройства", "Device username"}},
            {"passwordName", new [] {"Пароль", "Password"}},
            {"credentials", new [] {"Введи название подключения из кабинета, имя устройства и пароль.", "Enter the dashboard’s network name, device username and password."}},
            {"updating", new [] {"Проверяем обновления движка", "Checking engine updates"}},
            {"publisherInvalid", new [] {"Не удалось проверить подписи издателей Nebula и драйвера.", "Could not verify the Nebula and driver publisher signatures."}},
            {"engineUnavailable", new [] {"Последний выпуск Nebula сейчас недоступен. Повтори подключение, когда восстановится интернет.", "The latest Nebula release is unavailable. Try connecting again when internet access returns."}},
            {"usingCache", new [] {"Работаем на последней проверенной версии Nebula", "Using the last verified Nebula release"}},
            {"cacheWrite", new [] {"Не удалось сохранить версию для следующего запуска.", "Could not save the version for the next launch."}},
            {"serverAddress", new [] {"Адрес сервера Вирги настроен неверно.", "The Virga server address is invalid."}},
            {"serverUnavailable", new [] {"Сервер Вирги сейчас недоступен. Повтори подключение чуть позже.", "The Virga server is unavailable. Try connecting again later."}},
            {"joinRejected", new [] {"Проверь название сети, имя и пароль. Возможно, этот доступ уже использует другой компьютер.", "Check the network name, username and password. This access may already be in use on another computer."}},
            {"joinSlow", new [] {"Слишком много попыток. Подожди минуту и попробуй снова.", "Too many attempts. Wait a minute and try again."}},
            {"engine", new [] {"Движок Nebula", "Nebula engine"}},
            {"engineReady", new [] {"Версия Nebula", "Nebula version"}},
            {"engineMissing", new [] {"Выбери официальный ZIP Nebula для Windows AMD64.", "Select the official Nebula Windows AMD64 ZIP."}},
            {"archive", new [] {"Выбрать ZIP", "Select ZIP"}},
            {"release", new [] {"Скачать Nebula", "Get Nebula"}},
            {"profile", new [] {"Профиль устройства", "Device profile"}},
            {"folderMissing", new [] {"Выбери папку профиля.", "Select your profile folder."}},
            {"choose", new [] {"Выбрать папку", "Select folder"}},
            {"request", new [] {"Подготовить ключ", "Prepare key"}},
            {"requestReady", new [] {"Открытый ключ скопирован. Передай владельцу сети только node.pub.", "Public key copied. Give the network owner only node.pub."}},
            {"connect", new [] {"Подключиться", "Connect"}},
            {"paste", new [] {"Вставить данные", "Paste details"}},
            {"stop", new [] {"Отключиться", "Disconnect"}},
            {"details", new [] {"Виртуальный IP {0} · сертификат до {1}", "Virtual IP {0} · certificate valid until {1}"}},
            {"peer", new [] {"Виртуальный IP второго компьютера", "Other computer's virtual IP"}},
            {"peerTip", new [] {"Например, 10.203.41.11", "For example, 10.203.41.11"}},
            {"ping", new [] {"Проверить связь", "Ping device"}},
            {"shares", new [] {"Общие папки", "Shared folders"}},
            {"copyIp", new [] {"Скопировать IP", "Copy IP"}},
            {"copied", new [] {"IP скопирован. Его можно вставить в просмотрщик VNC.", "IP copied. You can paste it into a VNC viewer."}},
            {"journal", new [] {"Журнал подключения", "Connection log"}},
            {"show", new [] {"Открыть Виргу", "Show Virga"}},
            {"quit", new [] {"Выйти", "Quit"}},
            {"starting", new [] {"Проверяем профиль", "Checking profile"}},
            {"waiting", new [] {"Nebula запущена · ждём ответ узла", "Nebula running · waiting for the server"}},
            {"connected", new [] {"Узел Вирги ответил", "Virga server responded"}},
            {"stopped", new [] {"Подключение остановлено", "Connection stopped"}},
            {"pingOk", new [] {"{0} ответил за {1} мс.", "{0} responded in {1} ms."}},
            {"pingFail", new [] {"{0} не ответил на ping. Причиной может быть правило ICMP на втором ПК.", "{0} did not answer ping. The other PC may be filtering ICMP."}},
            {"archiveHash", new [] {"Контрольная сумма архива Nebula не совпала с официальной.", "The Nebula archive does not match the official checksum."}},
            {"archiveRead", new [] {"Не удалось прочитать выбранный архив.", "The selected archive could not be read."}},
            {"partialKey", new [] {"В папке найдена только часть пары ключей. Выбери пустую папку для нового устройства.", "Only one part of the key pair exists. Select an empty folder for a new device."}},
            {"missingFile", new [] {"В профиле нужны config.yml, ca.crt, node.crt и node.key. Имя недостающего файла в журнале.", "The profile needs config.yml, ca.crt, node.crt and node.key. See the log for the missing file."}},
            {"profileConfig", new [] {"Выбери выданный профиль пилота с одним приватным IPv4 /24.", "Select an issued pilot profile with one private IPv4 /24."}},
            {"expired", new [] {"Срок сертификата истёк. Попроси владельца сети выдать свежий.", "The certificate expired. Ask your network owner for a fresh one."}},
            {"adminRequired", new [] {"Для запуска виртуального адаптера открой Виргу от имени администратора.", "Run Virga as administrator to start the virtual adapter."}},
            {"routeUnavailable", new [] {"Не удалось проверить системные IPv4-маршруты.", "Unable to inspect Windows IPv4 routes."}},
            {"routeConflict", new [] {"Диапазон профиля пересекается с существующим маршрутом. Подробности в журнале.", "The profile subnet overlaps an existing route. See the log for details."}},
            {"engineFailed", new [] {"Nebula вернула ошибку. Подробности в журнале.", "Nebula returned an error. See the log for details."}},
            {"engineTimeout", new [] {"Nebula не завершила проверку вовремя.", "Nebula did not finish its check in time."}},
            {"invalidPeer", new [] {"Подключись и введи виртуальный IPv4 второго ПК из этой сети.", "Connect and enter the other computer's virtual IPv4 in this network."}},
            {"error", new [] {"Действие не удалось. Подробности в журнале.", "The action failed. See the log for details."}}
        };
    }
}
