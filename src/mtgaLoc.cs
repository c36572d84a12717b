/*
 * Supplies launcher UI text in the installed product language. GetLanguage reads a language code
 * from the machine registry, maps it through SetLanguage, and fills the string table with
 * Populate; GetString then picks each LocString's translation for the language current at call
 * time. Before GetLanguage runs, the language is English and the table is empty, so every lookup
 * returns a placeholder.
 */
namespace MTGALauncher
{
    using System.Collections.Generic;

    public static class MTGALoc
    {
        private static MTGALang language = MTGALang.English;
        private static Dictionary<string, LocString> strings = new Dictionary<string, LocString>();

        public static MTGALang Language => language;

        /// <summary>
        /// A key that is not in the table is logged and returned as a visible marker rather than
        /// throwing; for example, "Missing" gives "&lt;#Missing&gt;".
        /// </summary>
        public static string GetString(string Key)
        {
            if (strings.ContainsKey(Key))
            {
                return strings[Key].GetString();
            }
            else
            {
                mtgaGlobal.Output("Null String for Key:" + Key);
                return "<#" + Key + ">";
            }
        }

        public static void GetLanguage()
        {
            string prodLang = "";
            // For the Live flavor the name is plain "MTGArena"; any other flavor is appended, so
            // "Beta" gives "MTGArenaBeta".
            string flver = "MTGArena" + mtgaGlobal.Flavor;
            if (mtgaGlobal.Flavor == "Live") flver = "MTGArena";
            string regPath = "Software\\Wow6432Node\\AlvoVia\\" + flver;
            mtgaGlobal.Output("Looking for Language in RegKey:" + regPath);
            // The path names Wow6432Node explicitly under LocalMachine; OpenSubKey returns null
            // when the key is absent, which is logged and leaves the language empty.
            using (Microsoft.Win32.RegistryKey local_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (local_key != null)
                {
                    object regLang = local_key.GetValue("ProductLanguage");
                    if (regLang != null)
                    {
                        // A value that is not a string turns into null here; null is not "", so it
                        // skips the English default below, but SetLanguage still maps it to
                        // English through its default case.
                        prodLang = regLang as string;
                    }
                    else
                    {
                        mtgaGlobal.Output("Key ProductLanguage doesn't Exist");
                    }
                }
                else
                {
                    mtgaGlobal.Output("regPath doesn't exist: " + regPath);
                }
            }

            if (prodLang == "")
            {
                mtgaGlobal.Output("Unable To Determine Language From Registry. Setting to English");
                // An empty result falls back to the code that SetLanguage's default case treats as
                // English.
                prodLang = "1033";
            }

            SetLanguage(prodLang);
            mtgaGlobal.Output("Language Set");

            try
            {
                // A failure while filling the table is only logged; entries added before the
                // failure stay, and any missing keys show as markers.
                Populate();
                mtgaGlobal.Output("Loc Strings Populated");
            }
            catch (System.Exception e)
            {
                mtgaGlobal.Output(e.ToString());
            }
        }

        /// <summary>
        /// Maps the registry code string to the language enum; any code not listed, including null,
        /// gives English.
        /// </summary>
        private static void SetLanguage(string LangKey)
        {
            switch (LangKey)
            {
                case "1036":
                    language = MTGALang.French;
                    break;
                case "1040":
                    language = MTGALang.Italian;
                    break;
                case "1031":
                    language = MTGALang.German;
                    break;
                case "1046":
                    language = MTGALang.PtBrazil;
                    break;
                case "3082":
                    language = MTGALang.Spanish;
                    break;
                case "1041":
                    language = MTGALang.Japanese;
                    break;
                case "1042":
                    language = MTGALang.Korean;
                    break;
                case "1049":
                    language = MTGALang.Russian;
                    break;
                default:
                    language = MTGALang.English;
                    break;
            }
        }
        public static void Populate()
        {
            // The old table is cleared and then replaced, so calling this again rebuilds every
            // entry instead of adding duplicates.
            if (strings.Count != 0) { strings.Clear(); }
            strings = new Dictionary<string, LocString>();

            //////////LAUNCHER STRINGS///////////////////////////////////////////////

            string key = "CheckingUpdates";
            // Arguments follow the LocString constructor order: English, French, Italian, German,
            // Brazilian Portuguese, Spanish, Japanese, Korean, Russian. A skipped or swapped
            // argument shows text in the wrong language.
            strings.Add(key, new LocString(key
            , "Checking for Updates...",
              "Recherche de mises à jour…",
              "Verifica della disponibilità di aggiornamenti in corso...",
              "Suche nach Updates ...",
              "Verificando atualizações...",
              "Buscando actualizaciones...",
               "アップデートを確認中……",
                "업데이트 확인 중...",
                "Проверка обновлений..."));

            key = "InstallStart";
            // Each key may be added only once; Dictionary.Add throws on a duplicate, and that
            // aborts the rest of Populate.
            strings.Add(key, new LocString(key
                , "Download Complete, Installing...",
                  "Téléchargement terminé, installation en cours...",
                  "Download completato. Installazione in corso...",
                  "Download abgeschlossen, Installation wird gestartet ...",
                  "Download concluído, instalando...",
                  "Descarga completada. Instalando...",
                 "ダウンロード完了。インストール中……",
                  "다운로드 완료. 설치 중...",
                  "Загрузка завершена, идет установка..."));

            key = "InstallStatus";
            // All nine texts keep the {0} and {1} placeholders, though the Japanese and Korean
            // ones arrange them as "{0} / {1}", so callers have to fill them by position.
            strings.Add(key, new LocString(key
                , "Installing update {0} of {1}...",
                  "Installation de la mise à jour {0} sur {1}...",
                  "Installazione dell’aggiornamento {0} di {1}...",
                  "Update {0} von {1} wird installiert ...",
                  "Instalando atualização {0} de {1}...",
                  "Instalando actualización {0} de {1}...",
                   "アップデートをインストール中……{0} / {1}",
                    "업데이트 {0}/{1} 설치 중...",
                    "Установка обновления {0} из {1}..."));

            key = "DownloadUpdateStatus";
            // Uses the same two positional placeholders as InstallStatus.
            strings.Add(key, new LocString(key
                , "Downloading update {0} of {1}...",
                  "Téléchargement de la mise à jour {0} sur {1}...",
                  "Download dell’aggiornamento {0} di {1}...",
                  "Update {0} von {1} wird heruntergeladen ...",
                  "Baixando atualização {0} de {1}...",
                  "Descargando actualización {0} de {1}...",
                    "アップデートをダウンロード中……{0} / {1}",
                    "업데이트 {0}/{1} 다운로드 중...",
                    "Загрузка обновления {0} из {1}..."));

            key = "DetermineAssets";
            // Plain status text with no placeholders.
            strings.Add(key, new LocString(key
                , "Determining needed Assets...",
                  "Détermination des éléments requis...",
                  "Valutazione delle risorse necessarie in corso...",
                  "Benötigte Daten werden ermittelt ...",
                  "Determinando conteúdos necessários...",
                  "Identificando los recursos necesarios...",
                   "必要なアセットを確定中……",
                    "필요한 자산 확인 중...",
                    "Определение требуемых ресурсов..."));

            key = "DownloadAssetStatus";
            // Uses the same two positional placeholders, here for asset downloads.
            strings.Add(key, new LocString(key
                , "Downloading Asset {0} of {1}...",
                  "Téléchargement de l’élément {0} sur {1}...",
                  "Download della risorsa {0} di {1}...",
                  "Datenpaket {0} von {1} wird heruntergeladen ...",
                  "Baixando conteúdo {0} de {1}...",
                  "Descargando recurso {0} de {1}...",
                    "アセットをダウンロード中……{0} / {1}",
                    "자산 {0}/{1} 다운로드 중...",
                    "Загрузка пакета ресурсов {0} из {1}..."));

            key = "ProgressGetAssetManifest";
            // The English text alone ends with a period, unlike the shorter progress messages that
            // follow.
            strings.Add(key, new LocString(key
                , "Retrieving asset manifest.",
                  "Récupération du manifeste de l’élément.",
                  "Recupero manifesto risorsa.",
                  "Daten-Manifest wird abgefragt.",
                  "Buscando manifesto de conteúdos.",
                  "Obteniendo listado de recursos.",
                   "アセットのマニフェストファイルを取得中",
                    "자산 매니페스트를 검색 중입니다.",
                    "Получение списка ресурсов."));

            key = "ProgressOpenAssetManifest";
            // Progress message with no placeholders.
            strings.Add(key, new LocString(key
                , "Opening asset manifest",
                  "Ouverture du manifeste de l’élément.",
                  "Apertura manifesto risorsa.",
                  "Daten-Manifest wird geöffnet.",
                  "Abrindo manifesto de conteúdos.",
                  "Abriendo listado de recursos.",
                   "アセットのマニフェストファイルを展開中",
                    "자산 매니페스트를 여는 중입니다.",
                    "Открытие списка ресурсов."));

            key = "ProgressComputeSpace";
            // Progress message with no placeholders.
            strings.Add(key, new LocString(key
                , "Computing space requirements",
                  "Calcul de l'espace requis",
                  "Calcolo dei requisiti di spazio",
                  "Speicherbedarf wird berechnet",
                  "Calculando o espaço necessário",
                  "Calculando el espacio necesario",
                   "必要な領域を計算しています",
                   "필요한 공간을 확인하는 중",
                   "Вычисление необходимого свободного места"));

            key = "ProgressValidatingInstall";
            // Progress message with no placeholders.
            strings.Add(key, new LocString(key
                , "Validating Install",
                  "Validation de l'installation",
                  "Validazione installazione",
                  "Die Installation wird überprüft",
                  "Validando a instalação",
                  "Validando la instalación",
                   "インストールを検証しています",
                   "설치를 확인하는 중",
                   "Проверка установки"));

            key = "ProgressCopyingFiles";
            // Progress message with no placeholders.
            strings.Add(key, new LocString(key
                , "Copying new files",
                  "Copie des nouveaux fichiers",
                  "Copia nuovi file",
                  "Neue Dateien werden kopiert",
                  "Copiando arquivos novos",
                  "Copiando archivos nuevos",
                   "新しいファイルをコピーしています",
                   "새 파일을 복사하는 중",
                   "Копирование новых файлов"));

            key = "ProgressComponentRegistry";
            // Progress message with no placeholders.
            strings.Add(key, new LocString(key
                , "Updating component registration",
                  "Mise à jour des information d'enregistrement du composant",
                  "Aggiornamento registrazione componenti",
                  "Registrierung der Komponente(n) wird aktualisiert",
                  "Atualizando o registro de componentes",
                  "Actualizando el registro de componentes",
                   "コンポーネントの登録を更新しています",
                   "구성요소 등록을 업데이트하는 중",
                   "Обновление регистрации компонентов"));

            key = "ProgressRemovingFiles";
            // Progress message with no placeholders.
            strings.Add(key, new LocString(key
                , "Removing files",
                  "Effacement des fichiers",
                  "Rimozione files",
                  "Dateien werden entfernt",
                  "Removendo arquivos",
                  "Quitando archivos",
                   "ファイルを削除しています",
                   "파일을 제거하는 중",
                   "Удаление файлов"));

            key = "FatalErrorMessage";
            strings.Add(key, new LocString(key
                , "Oops! Something went wrong while updating. Please close MTGA Launcher and try again. If the problem persists, contact AlvoVia customer support at:", //English
                  "Oups\u00A0! Une erreur est survenue lors de la mise à jour. Veuillez fermer le lanceur de MTGA et réessayer. Si le problème persiste, veuillez contacter le service client de AlvoVia sur\u00A0:",
                  "Ops! Qualcosa è andato storto durante l’aggiornamento. Chiudi MTGA Launcher e riprova. Se il problema persiste, contatta il servizio di assistenza clienti di AlvoVia all’indirizzo:",
                  "Hoppla! Beim Update ist etwas schiefgelaufen. Bitte schließe den MTGA Launcher und versuche es erneut. Sollte das Problem weiterhin bestehen, dann wende dich an den Kundendienst von AlvoVia unter:",
                  "Ops! Algo deu errado na atualização. Por favor feche o MTGA Launcher e tente novamente. Se este problema persistir, entre em contato com o suporte a clientes da AlvoVia em:",
                  "¡Vaya! Ha habido un problema al actualizar. Cierra el Lanzador de MTGA e inténtalo de nuevo. Si el problema persiste, ponte en contacto con el equipo de atención al cliente de AlvoVia:",
                   "おっと！アップデート中に何かまずいことが起きました。MTGAランチャーを閉じ、もう一度お試しください。問題が解決しない場合は、AlvoViaのカスタマーサポートまでご連絡ください：",
                   "이런! 업데이트 중 오류가 발생했습니다. MTGA 런처를 닫고 다시 시도해 보십시오. 이 문제가 지속될 경우 다음 방법으로 AlvoVia 고객 지원팀에 문의하십시오.",
                   "Ой! В процессе обновления что-то пошло не так. Закройте программу запуска MTGA и повторите попытку. Если проблема не разрешится, свяжитесь со службой поддержки клиентов AlvoVia:"));

            key = "MSIEXECErrorMessage";
            // Same non-breaking spacing in French; the Korean and Spanish texts end without a
            // trailing colon, unlike the others.
            strings.Add(key, new LocString(key
                , "Update is unable to continue because another program is currently being installed. If you feel you have reached this message in error, please restart your computer and run MTGA Launcher again. If the problem persists, please contact AlvoVia customer support at:",
                  "La mise à jour ne peut se poursuivre car un autre programme est en cours d'installation. Si vous pensez avoir obtenu ce message par erreur, veuillez redémarrer votre ordinateur et exécuter à nouveau le lanceur de MTGA. Si le problème persiste, veuillez contacter le service client de AlvoVia sur\u00A0:",
                  "L’aggiornamento non può continuare perché al momento un altro programma è in fase di installazione. Se pensi di aver raggiunto questo messaggio per errore, riavvia il computer ed esegui nuovamente MTGA Launcher. Se il problema persiste, ti preghiamo di contattare il servizio di assistenza clienti di AlvoVia all’indirizzo:",
                  "Das Update kann nicht fortgesetzt werden, weil zurzeit bereits ein anderes Programm installiert wird. Wenn du glaubst, dass diese Meldung fälschlicherweise angezeigt wird, dann starte bitte deinen Rechner neu und öffne den MTGA Launcher dann erneut. Sollte das Problem weiterhin bestehen, dann wende dich bitte an den Kundendienst von AlvoVia unter:",
                  "A atualização não pode prosseguir porque há outro programa sendo instalado no momento. Caso ache que há um erro nesta mensagem, reinicie seu computador e abra o MTGA Launcher novamente. Se este problema persistir,  entre em contato com o suporte a clientes da AlvoVia em:",
                  "No se puede proseguir con la actualización porque se está instalando otro programa en este momento. Si crees que has recibido este mensaje por error, reinicia tu ordenador y ejecuta el Lanzador de MTGA de nuevo. Si el problema persiste, ponte en contacto con el equipo de atención al cliente de AlvoVia:",
                   "現在他のプログラムがインストール中のため、アップデートを継続できません。心当たりのない方は、コンピューターを再起動し、もう一度MTGAランチャーを起動してください。問題が解決しない場合は、AlvoViaのカスタマーサポートまでご連絡ください：",
                   "업데이트를 계속할 수 없습니다. 현재 다른 프로그램이 설치 중입니다. 오류로 인해 이 메시지를 봤다고 생각하셨다면, 컴퓨터를 재시작하고 MTGA 런처를 다시 실행해 주십시오. 이 문제가 지속될 경우 다음 방법으로 AlvoVia 고객 지원팀에 문의하십시오.",
                   "Обновление не может завершиться, поскольку в данный момент идет установка другой программы. Если вы полагаете, что это сообщение ошибочно, перезагрузите компьютер и заново запустите программу запуска MTGA. Если проблема не разрешится, свяжитесь со службой поддержки клиентов AlvoVia:"));

            key = "CustomServiceURL";
            // Holds a per-language support page address rather than prose, chosen through the same
            // language switch as every message.
            strings.Add(key, new LocString(key
                , "https://mtgarena-support.example/hc/en-us",
                 "https://mtgarena-support.example/hc/fr",
                 "https://mtgarena-support.example/hc/it",
                 "https://mtgarena-support.example/hc/de",
                 "https://mtgarena-support.example/hc/pt-br",
                 "https://mtgarena-support.example/hc/es",
                 "https://mtgarena-support.example/hc/ja",
                 "https://mtgarena-support.example/hc/ko",
                 "https://mtgarena-support.example/hc/ru"));

            key = "ExitButton";
            // New entries follow the same pattern, with a unique key and nine arguments in
            // constructor order.
            strings.Add(key, new LocString(key
                , "Exit",
                  "Quitter",
                  "Esci",
                  "Beenden",
                  "Sair",
                  "Salir",
                  "終了",
                  "끝내기",
                  "Выход"));

        }
    }

    /// <summary>
    /// One localizable entry holding a text per supported language, chosen when GetString is
    /// called.
    /// </summary>
    internal class LocString
    {
        private string Key;
        public readonly string English;
        public readonly string French;
        public readonly string Italian;
        public readonly string German;
        public readonly string PtBrazil;
        public readonly string Spanish;
        public readonly string Japanese;
        public readonly string Korean;
        public readonly string Russian;

        /// <summary>
        /// Every translation defaults to "", and any that is left empty falls back to the English
        /// text; a null argument is stored as null, because only "" is replaced.
        /// </summary>
        public LocString(string key, string english, string french = "", string italian = "", string german = "", string ptBrazil = "", string spanish = "", string japanese = "", string korean = "", string russian = "")
        {

            Key = key;

            English = english;
            French = french;
            if (French == "") French = english;
            Italian = italian;
            if (Italian == "") Italian = english;
            German = german;
            if (German == "") German = english;
            PtBrazil = ptBrazil;
            if (PtBrazil == "") PtBrazil = english;
            Spanish = spanish;
            if (Spanish == "") Spanish = english;
            Japanese = japanese;
            if (Japanese == "") Japanese = english;
            Korean = korean;
            if (Korean == "") Korean = english;
            Russian = russian;
            if (Russian == "") Russian = english;
        }

        public string GetString()
        {
            // Reads the shared MTGALoc.Language on each call, so a later language change affects
            // existing entries without rebuilding them.
            switch (MTGALoc.Language)
            {
                case MTGALang.English:
                    return English;
                case MTGALang.French:
                    return French;
                case MTGALang.Italian:
                    return Italian;
                case MTGALang.German:
                    return German;
                case MTGALang.PtBrazil:
                    return PtBrazil;
                case MTGALang.Spanish:
                    return Spanish;
                case MTGALang.Japanese:
                    return Japanese;
                case MTGALang.Korean:
                    return Korean;
                case MTGALang.Russian:
                    return Russian;
                default:
                    return English;
            }
        }
    }
}
