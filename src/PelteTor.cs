/*
 * Provides shared support code for the client: a small JSON writer and reader with typed
 * accessors, a three-language text table, settings saved as JSON, a light theme resource, a
 * machine summary read mostly through WMI, a full-screen JPEG capture, and download-and-launch
 * helpers for updates and a remote-desktop program. Settings.Load reads its file through
 * Json.Parse and the accessors, and Save writes it back through Json.Stringify. SysInfo formats
 * uptime through Loc.F, so the collected rows follow the current language. Updater and RemoteHelp
 * both download through the shared Api.Client. Settings.Load should run before Settings.Current is
 * read, and Theme.Apply needs an existing Application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace PelteTor
{
    /// <summary>
    /// Minimal JSON support. Stringify writes dictionaries, sequences and scalars. Parse reads text
    /// into Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool and null.
    /// The extension helpers read typed values from parsed objects and return a default rather than
    /// throwing. The Str helper formats a number without a trailing fraction, so a parsed 5 gives
    /// "5" and 1.5 gives "1.5"; a missing key or a null value gives "".
    /// </summary>
    public static class Json
    {
        public static string Stringify(object o) { var sb = new StringBuilder(); Write(sb, o); return sb.ToString(); }
        /// <summary>
        /// Type checks run in a fixed order. String is tested before IEnumerable because a string
        /// is itself enumerable and would otherwise come out as an array of characters. IDictionary
        /// is also tested before IEnumerable, so dictionaries become objects rather than arrays of
        /// entries.
        /// </summary>
        static void Write(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string s) { Str(sb, s); return; }
            if (o is bool b) { sb.Append(b ? "true" : "false"); return; }
            // Integers use the invariant culture, so no group separators appear. Integer types not
            // listed here, such as sbyte or ushort, fall through to the quoted-string case at the
            // end.
            if (o is int || o is long || o is short || o is byte || o is uint || o is ulong) { sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)); return; }
            // "R" keeps enough digits to read the same double back, and the invariant culture
            // keeps the decimal separator a dot whatever the user's locale.
            if (o is double d) { sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (o is float f) { sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (o is decimal m) { sb.Append(m.ToString(CultureInfo.InvariantCulture)); return; }
            if (o is System.Collections.IDictionary dict)
            {
                sb.Append('{'); bool first = true;
                // Keys are turned into text, so a key 1 becomes "1". Entries follow the
                // dictionary's enumeration order, and the first flag keeps a comma off the front.
                foreach (System.Collections.DictionaryEntry e in dict) { if (!first) sb.Append(','); first = false; Str(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture)); sb.Append(':'); Write(sb, e.Value); }
                sb.Append('}'); return;
            }
            if (o is System.Collections.IEnumerable en)
            {
                sb.Append('['); bool first = true;
                foreach (var x in en) { if (!first) sb.Append(','); first = false; Write(sb, x); }
                sb.Append(']'); return;
            }
            // Anything else, such as an enum or a DateTime, is written as its invariant text
            // inside quotes.
            Str(sb, Convert.ToString(o, CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Writes s as a quoted JSON string. Quotes, backslashes and the three common whitespace
        /// controls get short escapes; every other character passes through unchanged, non-ASCII
        /// included.
        /// </summary>
        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
        /// <summary>
        /// Never throws. Format errors, and index errors from running past the end of truncated
        /// text, land in the catch and give an empty dictionary. A null input is read as empty
        /// text, which fails the same way. A valid document whose top level is an array or a scalar
        /// also gives an empty dictionary. Text after the closing brace is not examined.
        /// </summary>
        public static Dictionary<string, object> Parse(string s) { try { int i = 0; return Value(s ?? "", ref i) as Dictionary<string, object> ?? new Dictionary<string, object>(); } catch { return new Dictionary<string, object>(); } }
        /// <summary>
        /// Every reader calls this before looking at a token, so spaces and line breaks are allowed
        /// between tokens.
        /// </summary>
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        /// <summary>
        /// Recursive-descent reader. It reads one value starting at i and leaves i just after that
        /// value, so callers continue from there.
        /// </summary>
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // Running out of text where a value is required is a format error.
            if (i >= s.Length) throw new FormatException();
            char c = s[i];
            if (c == '{')
            {
                var obj = new Dictionary<string, object>(); i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return obj; }
                // Each member is a quoted key, a colon and a value. A comma loops to the next
                // member; anything else ends the loop and must be the closing brace. A repeated
                // key keeps its last value, because the assignment overwrites the earlier one.
                while (true) { Ws(s, ref i); string k = ReadStr(s, ref i); Ws(s, ref i); if (s[i] != ':') throw new FormatException(); i++; obj[k] = Value(s, ref i); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; }
                if (s[i] != '}') throw new FormatException(); i++; return obj;
            }
            if (c == '[')
            {
                var arr = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return arr; }
                // Values are read until no comma follows, and element types may be mixed.
                while (true) { arr.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; }
                if (s[i] != ']') throw new FormatException(); i++; return arr;
            }
            if (c == '"') return ReadStr(s, ref i);
            // Literals must match exactly and are case-sensitive. True or NULL fall through to the
            // number reader and fail there.
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // Numbers take the longest run of sign, digit, dot and exponent characters and are
            // parsed as double with the invariant culture, so 42 comes back as 42.0 and callers
            // convert it with Num. A run that is not a valid number throws, as does an empty run
            // left by an unexpected character.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Reads a quoted string from its opening quote and leaves i after the closing quote.
        /// Object keys also go through here.
        /// </summary>
        static string ReadStr(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException(); i++;
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\')
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        // Any other escaped character stands for itself, which covers \", \\ and
                        // \/.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            i++; return sb.ToString();
        }

        // Helpers on parsed objects
        public static string Str(this Dictionary<string, object> d, string k) { if (d == null || !d.TryGetValue(k, out var v) || v == null) return ""; if (v is double nd) return nd.ToString("0.##########", CultureInfo.InvariantCulture); if (v is bool b) return b ? "true" : "false"; return Convert.ToString(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parsed numbers are doubles and are cast, which truncates toward zero: 3.9 gives 3 and
        /// -3.9 gives -3. A string value is parsed with NumberStyles.Any and gives 0 when it is not
        /// a number. A missing key or null also gives 0.
        /// </summary>
        public static long Num(this Dictionary<string, object> d, string k) { if (d == null || !d.TryGetValue(k, out var v) || v == null) return 0; if (v is double dd) return (long)dd; long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var n); return n; }
        /// <summary>
        /// True only for a real boolean true. The string "true" or the number 1 both give false.
        /// </summary>
        public static bool Bool(this Dictionary<string, object> d, string k) { return d != null && d.TryGetValue(k, out var v) && v is bool b && b; }
        /// <summary>
        /// Returns null when the key is missing or its value is not an object, so callers must
        /// check before indexing into the result. The other helpers accept that null as d.
        /// </summary>
        public static Dictionary<string, object> Obj(this Dictionary<string, object> d, string k) { if (d == null || !d.TryGetValue(k, out var v)) return null; return v as Dictionary<string, object>; }
        /// <summary>
        /// Returns only the object elements of an array and skips all other elements. A missing key
        /// or a non-array value gives an empty list, never null.
        /// </summary>
        public static List<Dictionary<string, object>> Arr(this Dictionary<string, object> d, string k)
        {
            var r = new List<Dictionary<string, object>>();
            if (d != null && d.TryGetValue(k, out var v) && v is List<object> l) foreach (var x in l) if (x is Dictionary<string, object> o) r.Add(o);
            return r;
        }
    }

    /// <summary>
    /// Three-language translation table with change notification. XAML can bind to the indexer, and
    /// SetLang raises the notifications that make those bindings read every text again.
    /// </summary>
    public sealed class Loc : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string this[string key] { get { return T(key); } }
        public void SetLang(string lang)
        {
            // Any code other than ka, ru or en, null included, becomes en.
            if (lang != "ka" && lang != "ru" && lang != "en") lang = "en";
            Lang = lang;
            // In WPF, "Item[]" is the property name that refreshes bindings to an indexer, so
            // every bound text is looked up again in the new language. The second event serves
            // bindings to Lang itself.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Lang"));
        }
        /// <summary>
        /// Maps the Windows display language to a supported one: Georgian to ka; Russian,
        /// Ukrainian, Belarusian and Kazakh to ru; everything else to en.
        /// </summary>
        public static string SystemLang()
        {
            string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (two == "ka") return "ka";
            if (two == "ru" || two == "uk" || two == "be" || two == "kk") return "ru";
            return "en";
        }
        public static string T(string key)
        {
            // An unknown key comes back unchanged, so a missing translation shows its key, for
            // example "nav_missing", instead of failing.
            if (!S.TryGetValue(key, out var v)) return key;
            // Each entry's columns are ka, ru, en in that order. With Lang set to "en",
            // T("nav_home") returns "Home".
            int idx = I.Lang == "ka" ? 0 : I.Lang == "ru" ? 1 : 2;
            return v[idx];
        }
        /// <summary>
        /// string.Format with the current culture. A translated text whose braces do not match args
        /// throws FormatException here. For example, "version" with "1.2" gives "PelteTor, version
        /// 1.2".
        /// </summary>
        public static string F(string key, params object[] args) { return string.Format(T(key), args); }
        /// <summary>
        /// Stays ru until SetLang is called; SetLang then replaces it with a checked code.
        /// </summary>
        public string Lang { get; private set; } = "ru";

        /// <summary>
        /// The shared instance whose Lang drives T and F throughout the program.
        /// </summary>
        public static readonly Loc I = new Loc();
        /// <summary>
        /// Each value must hold three texts, because T reads index 2 without a length check. Texts
        /// that contain {0}, {1} and so on are meant for F with that many arguments.
        /// </summary>
        private static readonly Dictionary<string, string[]> S = new Dictionary<string, string[]>
        {
            // { key , [ka, ru, en] }
            {"tagline",new[]{"კომპიუტერული დახმარება თბილისში 24/7","Компьютерная помощь в Тбилиси 24/7","Computer help in Tbilisi 24/7"}},
            {"minimize",new[]{"ჩაკეცვა","Свернуть","Minimize"}},{"maximize",new[]{"გაშლა","Развернуть","Maximize"}},{"restore",new[]{"აღდგენა","Восстановить","Restore"}},{"close",new[]{"დახურვა","Закрыть","Close"}},
            {"nav_home",new[]{"მთავარი","Главная","Home"}},{"nav_chat",new[]{"ჩატი ხელოსანთან","Чат с мастером","Chat"}},{"nav_pc",new[]{"ჩემი კომპიუტერი","Мой компьютер","My computer"}},
            {"nav_remote",new[]{"დისტანციური დახმარება","Удалённая помощь","Remote help"}},{"nav_settings",new[]{"პარამეტრები","Настройки","Settings"}},{"nav_help247",new[]{"დახმარება 24/7","Помощь 24/7","Help 24/7"}},
            {"call_master",new[]{"ხელოსნის გამოძახება","Вызвать мастера","Call a technician"}},{"call_short",new[]{"გამოძახება","Вызвать мастера","Call a technician"}},{"write_chat",new[]{"მოგვწერეთ","Написать нам","Message us"}},
            {"update_now",new[]{"განახლება","Обновить","Update"}},
            {"update_avail",new[]{"ხელმისაწვდომია ახალი ვერსია {0}. განახლებას ერთი წუთი სჭირდება.","Доступна новая версия {0}. Обновление займёт меньше минуты.","Version {0} is available. Updating takes less than a minute."}},
            {"updating",new[]{"ახალი ვერსია იტვირთება…","Загружаем новую версию…","Downloading the new version…"}},
            {"upd_latest",new[]{"თქვენ გაქვთ უახლესი ვერსია.","У вас последняя версия.","You have the latest version."}},
            {"upd_error",new[]{"განახლება ვერ მოხერხდა. სცადეთ მოგვიანებით.","Не удалось обновить. Попробуйте позже.","Update failed. Please try again later."}},
            {"version",new[]{"PelteTor, ვერსია {0}","PelteTor, версия {0}","PelteTor, version {0}"}},
            {"online247",new[]{"ხელოსანი ხაზზეა 24/7","Мастер на связи 24/7","Technician online 24/7"}},
            {"hello",new[]{"გამარჯობა! რით დაგეხმაროთ?","Здравствуйте! Чем помочь?","Hello! How can we help?"}},
            {"hello_sub",new[]{"კომპიუტერების, ლეპტოპების, ინტერნეტისა და Windows-ის შეკეთება და მორგება — სახლში გამოსვლით ან დისტანციურად. დააჭირეთ ღილაკს და ხელოსანი რამდენიმე წუთში დაგიკავშირდებათ.","Ремонт и настройка компьютеров, ноутбуков, интернета и Windows — с выездом на дом или удалённо. Нажмите кнопку, и мастер свяжется с вами через несколько минут.","Repair and setup of computers, laptops, internet and Windows — at your home or remotely. Press the button and a technician will contact you within minutes."}},
            {"tile_chat",new[]{"ჩატი ხელოსანთან","Чат с мастером","Chat with a technician"}},
            {"tile_chat_d",new[]{"დასვით შეკითხვა — გიპასუხებთ პირდაპირ აქ","Задайте вопрос — ответим прямо здесь","Ask a question — we reply right here"}},
            {"tile_shot",new[]{"ეკრანის სურათის გაგზავნა","Отправить скриншот","Send a screenshot"}},
            {"tile_shot_d",new[]{"აჩვენეთ შეცდომა ერთი დაჭერით","Покажите ошибку в один клик","Show us the error in one click"}},
            {"tile_remote",new[]{"დისტანციური დახმარება","Удалённая помощь","Remote help"}},
            {"tile_remote_d",new[]{"ხელოსანი პრობლემას თქვენი კომპიუტერიდან მოაგვარებს","Мастер решит проблему на вашем компьютере","The technician fixes it on your PC"}},
            {"tile_pc",new[]{"ჩემი კომპიუტერი","Мой компьютер","My computer"}},
            {"tile_pc_d",new[]{"მოდელი, Windows, მეხსიერება და დისკები","Модель, Windows, память и диски","Model, Windows, memory and disks"}},
            {"contacts",new[]{"კონტაქტი","Контакты","Contacts"}},{"site",new[]{"საიტი","Сайт","Website"}},{"privacy",new[]{"კონფიდენციალურობის პოლიტიკა","Политика конфиденциальности","Privacy policy"}},
            {"copied",new[]{"ნომერი დაკოპირდა.","Номер скопирован.","Number copied."}},
            {"back",new[]{"უკან","Назад","Back"}},
            // Lead
            {"lead_title",new[]{"ხელოსნის გამოძახება","Вызов мастера","Call a technician"}},
            {"lead_sub",new[]{"შეავსეთ ფორმა — ხელოსანი გადმოგირეკავთ 5–10 წუთში და უფასოდ გაგიწევთ კონსულტაციას.","Заполните форму — мастер перезвонит в течение 5–10 минут и бесплатно проконсультирует.","Fill in the form — a technician will call you back within 5–10 minutes with a free consultation."}},
            {"f_name",new[]{"სახელი","Имя","Name"}},{"f_name_ph",new[]{"როგორ მოგმართოთ?","Как к вам обращаться?","How should we address you?"}},
            {"f_phone",new[]{"ტელეფონი","Телефон","Phone"}},
            {"f_problem",new[]{"რა მოხდა?","Что случилось?","What happened?"}},
            {"f_message",new[]{"კომენტარი","Комментарий","Comment"}},{"f_message_ph",new[]{"მოკლედ აღწერეთ პრობლემა და მისამართი (არასავალდებულო)","Коротко опишите проблему и адрес (необязательно)","Briefly describe the problem and address (optional)"}},
            {"f_attach",new[]{"კომპიუტერის მონაცემების მიმაგრება (მოდელი, Windows, დისკები)","Приложить данные о компьютере (модель, Windows, диски)","Attach computer details (model, Windows, disks)"}},
            {"f_send",new[]{"გაგზავნა","Отправить заявку","Send request"}},
            {"f_consent",new[]{"გაგზავნით თქვენ ეთანხმებით კონფიდენციალურობის პოლიტიკას.","Отправляя заявку, вы соглашаетесь с политикой конфиденциальности.","By sending, you agree to the privacy policy."}},
            {"err_name",new[]{"მიუთითეთ სახელი.","Укажите имя.","Please enter your name."}},
            {"err_phone",new[]{"მიუთითეთ სწორი ტელეფონის ნომერი.","Укажите корректный номер телефона.","Please enter a valid phone number."}},
            {"err_net",new[]{"სერვერთან კავშირი ვერ მოხერხდა. შეამოწმეთ ინტერნეტი ან დაგვირეკეთ.","Не удалось связаться с сервером. Проверьте интернет или позвоните нам.","Could not reach the server. Check your internet connection or call us."}},
            {"err_rate",new[]{"ძალიან ბევრი მოთხოვნა. სცადეთ რამდენიმე წუთში.","Слишком много запросов. Попробуйте через несколько минут.","Too many requests. Please try again in a few minutes."}},
            {"lead_ok",new[]{"განაცხადი გაგზავნილია!","Заявка отправлена!","Request sent!"}},
            {"lead_ok_d",new[]{"ხელოსანი გადმოგირეკავთ 5–10 წუთში. შეგიძლიათ ჩატშიც მოგვწეროთ.","Мастер перезвонит в течение 5–10 минут. Вы также можете написать нам в чат.","A technician will call you back within 5–10 minutes. You can also message us in the chat."}},
            {"open_chat",new[]{"ჩატის გახსნა","Открыть чат","Open chat"}},
            {"to_home",new[]{"მთავარზე","На главную","Home"}},
            // Chat
            {"chat_title",new[]{"ჩატი ხელოსანთან","Чат с мастером","Chat with a technician"}},
            {"chat_sub",new[]{"ჩვეულებრივ რამდენიმე წუთში ვპასუხობთ. პასუხი აქ გამოჩნდება, თუნდაც პროგრამა დახურული იყოს.","Обычно отвечаем в течение нескольких минут. Ответ появится здесь, даже если программа свёрнута.","We usually reply within minutes. The reply will appear here even if the app is minimized."}},
            {"chat_empty",new[]{"მოგვწერეთ, რა ხდება კომპიუტერთან, ან გამოგვიგზავნეთ ეკრანის სურათი.","Напишите, что происходит с компьютером, или отправьте скриншот экрана.","Tell us what's happening with your computer or send a screenshot."}},
            {"chat_ph",new[]{"შეტყობინება… (Enter — გაგზავნა, Shift+Enter — ახალი ხაზი)","Сообщение… (Enter — отправить, Shift+Enter — новая строка)","Message… (Enter to send, Shift+Enter for a new line)"}},
            {"send",new[]{"გაგზავნა","Отправить","Send"}},
            {"you",new[]{"თქვენ","Вы","You"}},{"master",new[]{"ხელოსანი","Мастер","Technician"}},
            {"msg_failed",new[]{"შეტყობინება ვერ გაიგზავნა","Сообщение не отправлено","Message not sent"}},
            {"shot_title",new[]{"გავუგზავნოთ ეს სურათი ხელოსანს?","Отправить этот скриншот мастеру?","Send this screenshot to the technician?"}},
            {"shot_sub",new[]{"დარწმუნდით, რომ ეკრანზე პირადი ინფორმაცია არ ჩანს. შეგიძლიათ კომენტარი დაწეროთ შეტყობინების ველში.","Убедитесь, что на экране нет личной информации. Комментарий можно написать в поле сообщения.","Make sure no personal information is visible. You can add a comment in the message box."}},
            {"shot_send",new[]{"გაგზავნა","Отправить","Send"}},
            {"shot_sent",new[]{"ეკრანის სურათი გაიგზავნა","Скриншот отправлен","Screenshot sent"}},
            {"shot_img",new[]{"📷 ეკრანის სურათი","📷 Скриншот","📷 Screenshot"}},
            {"cancel",new[]{"გაუქმება","Отмена","Cancel"}},
            // PC
            {"pc_title",new[]{"ჩემი კომპიუტერი","Мой компьютер","My computer"}},
            {"pc_sub",new[]{"ძირითადი ინფორმაცია თქვენს კომპიუტერზე. ის ხელოსანს ეხმარება პრობლემის სწრაფად გაგებაში. პირადი ფაილები არ იგზავნება.","Основные сведения о вашем компьютере. Они помогают мастеру быстрее понять проблему. Личные файлы не передаются.","Key information about your computer. It helps the technician understand the problem faster. Personal files are never sent."}},
            {"pc_send",new[]{"ხელოსნისთვის გაგზავნა","Отправить мастеру","Send to technician"}},
            {"pc_sent",new[]{"მონაცემები გაიგზავნა ✓","Данные отправлены ✓","Details sent ✓"}},
            {"pc_copied",new[]{"დაკოპირდა ✓","Скопировано ✓","Copied ✓"}},
            {"pc_loading",new[]{"ინფორმაციას ვაგროვებთ…","Собираем сведения…","Collecting information…"}},
            {"pc_error",new[]{"ინფორმაციის შეგროვება ვერ მოხერხდა.","Не удалось собрать сведения.","Could not collect the information."}},
            {"copy",new[]{"კოპირება","Копировать","Copy"}},
            {"refresh",new[]{"განახლება","Обновить","Refresh"}},
            {"si_model",new[]{"მოდელი","Модель","Model"}},{"si_os",new[]{"Windows","Windows","Windows"}},{"si_cpu",new[]{"პროცესორი","Процессор","Processor"}},
            {"si_ram",new[]{"ოპერატიული მეხსიერება","Оперативная память","Memory (RAM)"}},{"si_gpu",new[]{"ვიდეობარათი","Видеокарта","Graphics"}},
            {"si_disks",new[]{"დისკები (თავისუფალი / სულ)","Диски (свободно / всего)","Disks (free / total)"}},
            {"si_drives",new[]{"მეხსიერების მოწყობილობები","Накопители","Storage devices"}},
            {"si_antivirus",new[]{"ანტივირუსი","Антивирус","Antivirus"}},{"si_battery",new[]{"ბატარეა","Батарея","Battery"}},{"si_screen",new[]{"ეკრანი","Экран","Screen"}},
            {"si_uptime",new[]{"მუშაობს ჩართვიდან","Работает с включения","Uptime"}},{"si_machine",new[]{"კომპიუტერის სახელი","Имя компьютера","Computer name"}},
            {"si_user",new[]{"მომხმარებელი","Пользователь","User"}},{"si_board",new[]{"დედაპლატა","Материнская плата","Motherboard"}},{"si_bios",new[]{"BIOS","BIOS","BIOS"}},
            {"si_serial",new[]{"სერიული ნომერი","Серийный номер","Serial number"}},
            {"uptime_fmt",new[]{"{0} დღე {1} სთ {2} წთ","{0} дн. {1} ч {2} мин","{0} d {1} h {2} min"}},
            // Remote
            {"remote_title",new[]{"დისტანციური დახმარება","Удалённая помощь","Remote help"}},
            {"remote_sub",new[]{"ხელოსანი დაუკავშირდება თქვენს კომპიუტერს უფასო RustDesk პროგრამით და პრობლემას სახლიდან გაუსვლელად მოაგვარებს.","Мастер подключится к вашему компьютеру через бесплатную программу RustDesk и решит проблему без выезда.","The technician connects to your computer with the free RustDesk app and fixes the problem without a visit."}},
            {"rs1_t",new[]{"დააჭირეთ „დისტანციური დახმარების დაწყებას“","Нажмите «Начать удалённую помощь»","Click “Start remote help”"}},
            {"rs1_d",new[]{"RustDesk გაიხსნება (პირველად ავტომატურად ჩამოიტვირთება, ~20 მბ).","Откроется RustDesk (в первый раз он скачается автоматически, ~20 МБ).","RustDesk opens (the first time it downloads automatically, ~20 MB)."}},
            {"rs2_t",new[]{"უთხარით ხელოსანს ID და პაროლი","Сообщите мастеру ID и пароль","Tell the technician the ID and password"}},
            {"rs2_d",new[]{"ისინი ნაჩვენებია RustDesk-ის ფანჯრის მარცხნივ. შეგიძლიათ ჩატში ჩაწეროთ ან ტელეფონით უკარნახოთ.","Они показаны слева в окне RustDesk. Напишите их в чат или продиктуйте по телефону.","They're shown on the left of the RustDesk window. Type them in the chat or read them over the phone."}},
            {"rs3_t",new[]{"დაადასტურეთ კავშირი","Подтвердите подключение","Accept the connection"}},
            {"rs3_d",new[]{"როცა ხელოსანი დაუკავშირდება, დააჭირეთ „Accept“. კავშირის შეწყვეტა ნებისმიერ დროს შეგიძლიათ.","Когда мастер подключится, нажмите «Принять». Прервать подключение можно в любой момент.","When the technician connects, click “Accept”. You can end the session at any time."}},
            {"remote_start",new[]{"დისტანციური დახმარების დაწყება","Начать удалённую помощь","Start remote help"}},
            {"remote_notify",new[]{"ხელოსნისთვის შეტყობინება","Сообщить мастеру","Notify the technician"}},
            {"remote_downloading",new[]{"RustDesk იტვირთება… {0}%","Загружаем RustDesk… {0}%","Downloading RustDesk… {0}%"}},
            {"remote_running",new[]{"RustDesk გაშვებულია. უთხარით ხელოსანს ID და პაროლი.","RustDesk запущен. Сообщите мастеру ID и пароль.","RustDesk is running. Tell the technician the ID and password."}},
            {"remote_failed",new[]{"RustDesk ვერ ჩამოიტვირთა. გაიხსნება ოფიციალური საიტი — ჩამოტვირთეთ და გაუშვით ხელით.","Не удалось скачать RustDesk. Откроется официальный сайт — скачайте и запустите его вручную.","Could not download RustDesk. The official site will open — download and run it manually."}},
            {"remote_notified",new[]{"ხელოსანმა მიიღო შეტყობინება ✓","Мастер получил уведомление ✓","The technician has been notified ✓"}},
            {"remote_safe",new[]{"უსაფრთხოება: ხელოსანი ვერ დაუკავშირდება თქვენი ნებართვის გარეშე. დახმარების დასრულების შემდეგ RustDesk-ის დახურვა შეგიძლიათ — კავშირი შეწყდება.","Безопасность: мастер не сможет подключиться без вашего разрешения. Когда помощь закончится, просто закройте RustDesk — подключение прервётся.","Safety: the technician cannot connect without your permission. When the help is over, just close RustDesk — the connection ends."}},
            // Settings
            {"set_lang",new[]{"ენა","Язык","Language"}},
            {"set_start",new[]{"გაშვება და შეტყობინებები","Запуск и уведомления","Startup and notifications"}},
            {"set_autostart",new[]{"Windows-თან ერთად გაშვება","Запускать вместе с Windows","Start with Windows"}},
            {"set_autostart_d",new[]{"პროგრამა ხატულად იქნება საათის გვერდით და ხელოსნის პასუხებს არ გამოგრჩებათ.","Программа будет значком возле часов, и вы не пропустите ответ мастера.","The app sits as an icon next to the clock so you never miss a reply."}},
            {"set_notify",new[]{"შეტყობინებების ჩვენება ახალ მესიჯებზე","Показывать уведомления о новых сообщениях","Show notifications for new messages"}},
            {"set_about",new[]{"პროგრამის შესახებ","О программе","About"}},
            {"check_update",new[]{"განახლების შემოწმება","Проверить обновления","Check for updates"}},
            // Tray
            {"tray_open",new[]{"PelteTor-ის გახსნა","Открыть PelteTor","Open PelteTor"}},
            {"tray_chat",new[]{"ჩატი ხელოსანთან","Чат с мастером","Chat with a technician"}},
            {"tray_shot",new[]{"ეკრანის სურათის გაგზავნა","Отправить скриншот","Send a screenshot"}},
            {"tray_exit",new[]{"გასვლა","Выход","Exit"}},
            {"tray_bg",new[]{"PelteTor მუშაობს ფონურ რეჟიმში. გასახსნელად დააჭირეთ ხატულას საათის გვერდით.","PelteTor работает в фоне. Чтобы открыть, нажмите на значок возле часов.","PelteTor keeps running in the background. Click the icon next to the clock to open it."}},
            {"new_msg",new[]{"ახალი შეტყობინება ხელოსნისგან","Новое сообщение от мастера","New message from the technician"}},
            {"prob_other",new[]{"სხვა","Другое","Other"}},
        };
    }

    /// <summary>
    /// The user's settings, kept as JSON in Dir/settings.json. Every public field is saved under its
    /// own name; a missing or unreadable file, or a missing key, leaves the default.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// Every public field is saved automatically under its own name, so a new public field is
        /// persisted without further code. String fields are saved and read back as text. The
        /// default server address points at the local machine on port 5080.
        /// </summary>
        public string Server = "http://localhost:5080", Token = "", Lang = "", Name = "", Phone = "", CPhone = "", CWhatsapp = "", CTelegram = "", CSite = "", SysinfoSentAt = "";
        /// <summary>
        /// Long fields are read back through Json.Num, so a stored value is first parsed as a
        /// double and then cast.
        /// </summary>
        public long DeviceId, LastMsgId, LastSeenOutId;
        public bool Notify = true, TrayHintShown;
        /// <summary>
        /// Load replaces the whole object. Code that holds an older reference keeps the old values.
        /// </summary>
        public static Settings Current { get; private set; } = new Settings();
        /// <summary>
        /// The per-user roaming application data folder. RemoteHelp also keeps its download here.
        /// </summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteTor"); } }
        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }
        /// <summary>
        /// Reflection picks up every public instance field, so properties and private fields are
        /// never saved. The array is fetched anew on each access.
        /// </summary>
        static FieldInfo[] Fields { get { return typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance); } }
        public static void Load()
        {
            // A fresh object supplies the defaults, and keys found in the file overwrite them one
            // field at a time.
            var s = new Settings();
            try
            {
                var d = Json.Parse(File.ReadAllText(FilePath));
                // The field type picks the reader: long uses Num, bool uses Bool, and everything
                // else uses Str. A key holding the wrong JSON type gets that reader's fallback (0,
                // false or the text form) rather than the field's default, because ContainsKey is
                // still true.
                foreach (var f in Fields) if (d.ContainsKey(f.Name)) f.SetValue(s, f.FieldType == typeof(long) ? d.Num(f.Name) : f.FieldType == typeof(bool) ? (object)d.Bool(f.Name) : d.Str(f.Name));
            }
            catch { }
            // Assigned even after a failure. A missing file makes ReadAllText throw, and the
            // result is then a Settings holding all defaults.
            Current = s;
        }
        /// <summary>
        /// Writes every public field as one JSON object keyed by field name and replaces the whole
        /// file, creating the folder first. Failures, such as a read-only folder, are swallowed, so
        /// the caller gets no sign that nothing was written.
        /// </summary>
        public void Save() { try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, Json.Stringify(Fields.ToDictionary(f => f.Name, f => f.GetValue(this)))); } catch { } }
    }

    /// <summary>
    /// Plain bindable row holding a key, a glyph, a label and a value. It raises no change
    /// notification, so edits made after binding do not appear on screen.
    /// </summary>
    public sealed class InfoRow
    {
        public string Key { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Supplies the app-wide brushes and a rounded Chip style for radio buttons, and reads the
    /// Windows light or dark setting for apps.
    /// </summary>
    public static class Theme
    {
        // One light palette; the window keeps WPF's default background.
        const string Xaml = @"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <SolidColorBrush x:Key='Text' Color='#1F2328'/>
  <SolidColorBrush x:Key='Text3' Color='#6B7280'/>
  <SolidColorBrush x:Key='Line' Color='#E3E6EA'/>
  <SolidColorBrush x:Key='BubbleIn' Color='#F3F4F6'/>
  <LinearGradientBrush x:Key='AccentGrad' StartPoint='0,0' EndPoint='1,1'><GradientStop Color='#2563EB' Offset='0'/><GradientStop Color='#7C3AED' Offset='1'/></LinearGradientBrush>
  <Style x:Key='Chip' TargetType='RadioButton'>
    <Setter Property='Padding' Value='14,6'/>
    <Setter Property='Margin' Value='0,0,6,6'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Foreground' Value='{DynamicResource Text}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
      <Border x:Name='B' CornerRadius='15' Padding='{TemplateBinding Padding}' Background='Transparent' BorderBrush='{DynamicResource Line}' BorderThickness='1'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='{DynamicResource BubbleIn}'/></Trigger>
        <Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='Background' Value='{DynamicResource AccentGrad}'/><Setter TargetName='B' Property='BorderBrush' Value='Transparent'/><Setter Property='Foreground' Value='White'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
</ResourceDictionary>";
        /// <summary>
        /// Parses the XAML at run time and merges it into the application resources.
        /// Application.Current must exist, and each call adds another copy of the dictionary. The
        /// Chip style refers to the brushes through DynamicResource, so replacing a brush key later
        /// restyles chips already on screen.
        /// </summary>
        public static void Apply() { Application.Current.Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Xaml)); }
        public static bool IsDark()
        {
            // AppsUseLightTheme is a DWORD and is read as an int; only a value of 0 counts as
            // dark. A missing key, a missing value, a value of another type or any registry error
            // gives false.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) return k != null && k.GetValue("AppsUseLightTheme") is int v && v == 0; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Gathers a readable summary of the machine, mostly from WMI queries, as key/value rows in a
    /// fixed order.
    /// </summary>
    public static class SysInfo
    {
        /// <summary>
        /// Holds a glyph for each row key; the keys match those that Collect produces.
        /// </summary>
        public static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            {"model","\uE977"},{"os","\uE770"},{"cpu","\uE950"},{"ram","\uE964"},{"gpu","\uE7F4"},{"disks","\uEDA2"},{"drives","\uE965"},{"antivirus","\uEA18"},
            {"battery","\uE83F"},{"screen","\uE7FB"},{"uptime","\uE823"},{"machine","\uE968"},{"user","\uE77B"},{"board","\uE964"},{"bios","\uE713"},{"serial","\uE8EC"},
        };
        /// <summary>
        /// Runs SELECT * on a WMI class in the given namespace and copies the results into a list
        /// before the searcher is disposed. A missing class or namespace throws, and Collect's add
        /// turns that into a dropped row.
        /// </summary>
        static List<ManagementBaseObject> Wmi(string cls, string scope = @"root\CIMV2") { using (var q = new ManagementObjectSearcher(scope, "SELECT * FROM " + cls)) return q.Get().Cast<ManagementBaseObject>().ToList(); }
        // Every instance's text, trimmed, blanks and repeats left out, joined with "; ".
        static string W(string cls, Func<ManagementBaseObject, string> f, string scope = @"root\CIMV2") { return string.Join("; ", Wmi(cls, scope).Select(o => f(o).Trim()).Where(x => x.Length > 0).Distinct()); }
        /// <summary>
        /// Reads one property as trimmed invariant text. A null property value gives "", while a
        /// property name the class lacks throws.
        /// </summary>
        static string P(ManagementBaseObject o, string name) { return (Convert.ToString(o[name], CultureInfo.InvariantCulture) ?? "").Trim(); }
        /// <summary>
        /// Converts bytes to gibibytes (bytes divided by 2^30) with at most one decimal:
        /// 17179869184 gives "16", and 500107862016 gives "465.8".
        /// </summary>
        static string Gb(object bytes) { return (Convert.ToDouble(bytes, CultureInfo.InvariantCulture) / 1073741824).ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Drops the "Microsoft " prefix from the caption and appends the Version value after a
        /// space, so a caption of "Microsoft Windows 11 Pro" becomes "Windows 11 Pro" followed by
        /// the version. An empty result list or any WMI failure falls back to
        /// Environment.OSVersion.
        /// </summary>
        public static string OsShort() { try { var o = Wmi("Win32_OperatingSystem")[0]; return P(o, "Caption").Replace("Microsoft ", "") + " " + P(o, "Version"); } catch { return Environment.OSVersion.VersionString; } }
        /// <summary>
        /// Each detail is read on its own: one that fails or comes back empty (no WMI, no battery)
        /// drops only its row. Keys match the si_* texts and appear at most once.
        /// </summary>
        public static List<KeyValuePair<string, string>> Collect()
        {
            var r = new List<KeyValuePair<string, string>>();
            // Runs one reader. An exception or a blank result adds nothing, so one failing WMI
            // class cannot stop the others. Rows appear in the order of the add calls below.
            Action<string, Func<string>> add = (k, f) => { try { string v = f(); if (!string.IsNullOrWhiteSpace(v)) r.Add(new KeyValuePair<string, string>(k, v.Trim())); } catch { } };
            // Joins manufacturer and model with a space. If both are empty, the lone space is
            // trimmed away and the row is dropped.
            add("model", () => W("Win32_ComputerSystem", o => P(o, "Manufacturer") + " " + P(o, "Model")));
            add("os", () => OsShort() + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit"));
            add("cpu", () => W("Win32_Processor", o => P(o, "Name")));
            // TotalPhysicalMemory is in bytes, so 8589934592 gives "8 GB".
            add("ram", () => W("Win32_ComputerSystem", o => Gb(o["TotalPhysicalMemory"]) + " GB"));
            add("gpu", () => W("Win32_VideoController", o => P(o, "Name")));
            // Takes only ready fixed drives, skipping optical, removable and network drives. "C:\"
            // is shortened to "C:", giving for example "C: 120.5 / 237.9 GB".
            add("disks", () => string.Join("; ", DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => d.Name.TrimEnd('\\') + " " + Gb(d.AvailableFreeSpace) + " / " + Gb(d.TotalSize) + " GB")));
            // Lists physical disks with their size when WMI reports one; a null Size leaves just
            // the model.
            add("drives", () => W("Win32_DiskDrive", o => P(o, "Model") + (o["Size"] == null ? "" : ", " + Gb(o["Size"]) + " GB")));
            // Antivirus products come from the root\SecurityCenter2 namespace rather than CIMV2.
            // Where that namespace is missing, the query throws and the row is dropped.
            add("antivirus", () => W("AntiVirusProduct", o => P(o, "displayName"), @"root\SecurityCenter2"));
            // A machine without a battery returns no instances, so the join is empty and the row
            // is left out.
            add("battery", () => W("Win32_Battery", o => P(o, "EstimatedChargeRemaining") + "%"));
            // Gives each monitor's pixel size from its bounds, for example "1920×1080; 1280×1024".
            add("screen", () => string.Join("; ", WinForms.Screen.AllScreens.Select(s => s.Bounds.Width + "×" + s.Bounds.Height)));
            // Seconds are the high-resolution counter's current value divided by its ticks per
            // second. They are split into days, hours and minutes and formatted in the current
            // language, so 93784 seconds give "1 d 2 h 3 min" in English.
            add("uptime", () => { var t = TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency); return Loc.F("uptime_fmt", t.Days, t.Hours, t.Minutes); });
            add("machine", () => Environment.MachineName);
            add("user", () => Environment.UserName);
            add("board", () => W("Win32_BaseBoard", o => P(o, "Manufacturer") + " " + P(o, "Product")));
            add("bios", () => W("Win32_BIOS", o => P(o, "Manufacturer") + " " + P(o, "SMBIOSBIOSVersion")));
            // The BIOS class is queried twice, once for each row, so a property that fails in one
            // lambda removes only that row.
            add("serial", () => W("Win32_BIOS", o => P(o, "SerialNumber")));
            return r;
        }
    }

    public static class Screenshot
    {
        /// <summary>The whole virtual screen, every monitor, as JPEG bytes.</summary>
        public static byte[] CaptureJpeg()
        {
            // The virtual screen spans all monitors. Its X and Y are negative when a monitor lies
            // left of or above the primary one, so the copy starts at b.X, b.Y rather than at 0,
            // 0.
            Rectangle b = WinForms.SystemInformation.VirtualScreen;
            // The bitmap and stream are disposed on return. The byte array comes from ToArray,
            // which copies the buffer, so it outlives the stream.
            using (var bmp = new Bitmap(b.Width, b.Height))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.X, b.Y, 0, 0, b.Size);
                // Encoded with the default JPEG encoder settings; no quality parameter is passed.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Holds the description of the latest release and decides whether it is newer than
    /// App.Version, then downloads, checks and launches that file.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// These must be set before Available or DownloadAndRun is used. While LatestVersion is
        /// null, Available is false.
        /// </summary>
        public static string LatestVersion, LatestUrl, LatestSha;
        static Version V(string s) { Version v; return Version.TryParse(s, out v) ? new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)) : null; }
        public static bool Available { get { return V(LatestVersion) > V(App.Version); } }
        /// <summary>
        /// Downloads LatestUrl into the temporary folder and starts it, only when its SHA-256 matches
        /// LatestSha. A mismatch or any error gives false and starts nothing.
        /// </summary>
        public static async Task<bool> DownloadAndRun()
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method run on a pool thread, and
                // nothing here touches the UI. The whole file is held in memory for hashing.
                byte[] data = await Api.Client.GetByteArrayAsync(LatestUrl).ConfigureAwait(false);
                string sha;
                // BitConverter produces uppercase hex, and the dashes are removed. The comparison
                // below ignores case, so a lowercase LatestSha still matches.
                using (var h = System.Security.Cryptography.SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(data)).Replace("-", "");
                // A null LatestSha never equals a computed hash, so nothing is written or started
                // in that case.
                if (!string.Equals(sha, LatestSha, StringComparison.OrdinalIgnoreCase)) return false;
                // The file keeps the last path segment of the download address, so ".../setup.exe"
                // becomes setup.exe in the temp folder. An existing file with that name is
                // overwritten.
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(LatestUrl).LocalPath));
                File.WriteAllBytes(path, data);
                // Launching is the last step. The method returns true once the file is started and
                // does not wait for it.
                Process.Start(path);
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Finds, downloads and starts the remote-desktop program used for remote help.
    /// </summary>
    public static class RemoteHelp
    {
        /// <summary>
        /// The only address that Download fetches from.
        /// </summary>
        const string Url = "https://github.com/rustdesk/rustdesk/releases/download/1.4.9/rustdesk-1.4.9-x86_64.exe";
        /// <summary>
        /// The path where Download stores the program, inside the settings folder. Find checks this
        /// path first.
        /// </summary>
        static string Saved { get { return Path.Combine(Settings.Dir, "rustdesk.exe"); } }
        /// <summary>The RustDesk that Download saved, else an installed one under Program Files, else null.</summary>
        public static string Find()
        {
            // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process, where
            // the ProgramFiles special folder points to the x86 one. Empty or missing entries are
            // skipped.
            var dirs = new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) };
            // Candidates are tried in order and the first one that exists wins: the downloaded
            // copy, then each Program Files location. If none exists, the result is null.
            return new[] { Saved }.Concat(dirs.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, "RustDesk", "rustdesk.exe"))).FirstOrDefault(File.Exists);
        }
        /// <summary>
        /// Streams the program into a .part file, reports percentage progress and returns the final
        /// path. Network and HTTP errors are not caught here and reach the caller. A failed run can
        /// leave the .part file behind; the next File.Create overwrites it.
        /// </summary>
        public static async Task<string> Download(IProgress<int> progress)
        {
            Directory.CreateDirectory(Settings.Dir);
            string part = Saved + ".part";
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as a
            // stream instead of being buffered whole.
            using (var res = await Api.Client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // Without a Content-Length, total stays 0 and no progress is reported. done counts
                // the bytes written so far.
                long total = res.Content.Headers.ContentLength ?? 0, done = 0;
                using (var src = await res.Content.ReadAsStreamAsync())
                using (var dst = File.Create(part))
                {
                    var buf = new byte[81920]; int n;
                    // Reads in 81920-byte chunks. The percentage is done*100/total in integer
                    // math, so 5000000 of 20000000 gives 25. The same value may be reported
                    // several times in a row.
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0) { await dst.WriteAsync(buf, 0, n); done += n; if (total > 0) progress?.Report((int)(done * 100 / total)); }
                }
            }
            // Only a whole download takes the name that Find looks for.
            if (File.Exists(Saved)) File.Delete(Saved);
            // File.Move does not overwrite, which is why the previous copy is deleted first. While
            // that copy is running, the delete throws and the exception reaches the caller.
            File.Move(part, Saved);
            return Saved;
        }
        /// <summary>
        /// Uses shell execution with the program's own folder as the working directory. The call
        /// returns once the program is launched and does not wait for it.
        /// </summary>
        public static void Start(string exe) { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); }
    }
}
