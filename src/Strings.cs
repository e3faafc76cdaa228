/*
 * Supplies every interface text by key in English or Lithuanian, and formats the numbers shown
 * with them. All lookups go through T, which reads the Language field on each call. F fills a
 * text's placeholders. Plural splits a text into its noun forms, picks one with the current
 * language's rule for the count, and puts it after the count as formatted by Number. Changing
 * Language therefore changes all later output, with no other state to reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PcCheck
{
    // Interface texts in English and Lithuanian. Plural entries hold the noun forms
    // separated by "|": English one|other, Lithuanian 1, 21, 31…|2–9, 22–29…|10–20, 30….
    public static class Strings
    {
        /// <summary>
        /// Set when the class is first initialised, from the UI culture: lt selects Lithuanian and
        /// any other language selects English. It is a public field, so assigning it switches every
        /// later lookup.
        /// </summary>
        public static string Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "lt" ? "lt" : "en";

        /// <summary>
        /// Each value is an array of {English, Lithuanian}, and T reads index 1 for Lithuanian.
        /// Keys must be unique, because the collection initializer calls Dictionary.Add, which
        /// throws on a duplicate and stops the class from initialising.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            // Window, header, footer
            { "app.title", new[] { "PC Check", "PC Check" } },
            { "header.product", new[] { "PC Check", "Kompiuterio patikra" } },
            { "closeConfirm", new[] { "A check is still running. Close the program anyway?", "Patikra dar vyksta. Vis tiek uždaryti programą?" } },
            { "error", new[] { "Error: {0}", "Klaida: {0}" } },
            { "unknown", new[] { "Unknown", "Nežinoma" } },
            { "footer.folder", new[] { "Results folder", "Rezultatų aplankas" } },
            { "footer.saved", new[] { "Saved", "Išsaugota" } },
            { "footer.back", new[] { "Back", "Atgal" } },
            { "footer.stop", new[] { "Stop", "Stabdyti" } },
            { "footer.open", new[] { "Open", "Atidaryti" } },

            // Home screen
            { "home.eyebrow", new[] { "IT technician's toolkit", "IT specialisto įrankiai" } },
            { "home.title", new[] { "Check this PC", "Patikrinkite šį kompiuterį" } },
            { "home.ready", new[] { "Ready. Results are saved as JSON files in the results folder beside the program.", "Paruošta. Rezultatai išsaugomi JSON failais aplanke „results“ šalia programos." } },
            { "home.readyNote", new[] { "Ready. The program folder is read-only, so results are saved on the Desktop (PC Check Results).", "Paruošta. Programos aplankas tik skaitomas, todėl rezultatai išsaugomi Darbalaukyje (PC Check Results)." } },
            { "home.bench.title", new[] { "Benchmark", "Našumo testas" } },
            { "home.bench.desc", new[] { "Scores the CPU, memory and disk and compares them with other PCs.", "Įvertina procesorių, atmintį ir diską bei palygina su kitais kompiuteriais." } },
            { "home.bench.chip", new[] { "About 1 min", "Apie 1 min." } },
            { "home.bench.button", new[] { "Start", "Pradėti" } },
            { "home.inv.title", new[] { "Inventory", "Inventorius" } },
            { "home.inv.desc", new[] { "Lists the hardware, battery health, monitors, printers and installed software.", "Surašo įrangą, baterijos būklę, monitorius, spausdintuvus ir įdiegtas programas." } },
            { "home.inv.chip", new[] { "About 15 s", "Apie 15 s" } },
            { "home.inv.button", new[] { "Collect", "Surinkti" } },
            { "home.burn.title", new[] { "Burn-in", "Apkrovos testas" } },
            { "home.burn.desc", new[] { "Loads the CPU and records temperature, clock and battery until you stop it.", "Apkrauna procesorių ir fiksuoja temperatūrą, dažnį ir bateriją." } },
            { "home.burn.button", new[] { "Start", "Pradėti" } },

            // Comparison data
            { "cmp.status", new[] { "Comparison data: {0}, {1}", "Palyginimo duomenys: {0}, {1}" } },
            { "cmp.status.file", new[] { "(updated file)", "(atnaujintas failas)" } },
            { "cmp.status.none", new[] { "No comparison data.", "Palyginimo duomenų nėra." } },
            { "cmp.update.button", new[] { "Update", "Atnaujinti" } },
            { "cmp.update.confirm", new[] { "Download the latest comparison data from the internet?", "Atsisiųsti naujausius palyginimo duomenis iš interneto?" } },
            { "cmp.update.downloading", new[] { "Downloading comparison data…", "Atsisiunčiami palyginimo duomenys…" } },
            { "cmp.update.done", new[] { "Updated: comparison data from {0}, {1}.", "Atnaujinta: palyginimo duomenys {0}, {1}." } },
            { "cmp.update.same", new[] { "Comparison data is already current ({0}).", "Palyginimo duomenys jau naujausi ({0})." } },
            { "cmp.update.failed", new[] { "Update failed: {0}", "Atnaujinti nepavyko: {0}" } },

            // Running screen
            { "run.eyebrow", new[] { "Running", "Vykdoma" } },
            { "run.bench.title", new[] { "Benchmark", "Našumo testas" } },
            { "run.inv.title", new[] { "Inventory", "Inventorius" } },
            { "run.bench.note", new[] { "Leave the PC idle while it is measured. About {0} s left.", "Kol matuojama, nenaudokite kompiuterio. Liko apie {0} s." } },
            { "run.inv.note", new[] { "Reading the hardware and software information. This takes a few seconds.", "Nuskaitoma įrangos ir programų informacija. Tai užtrunka kelias sekundes." } },
            { "run.stopConfirm", new[] { "Stop the run? The program closes and nothing is saved.", "Sustabdyti? Programa užsidarys ir niekas nebus išsaugota." } },
            { "log.savedTo", new[] { "Saved to {0}", "Išsaugota: {0}" } },
            { "step.system", new[] { "System information", "Sistemos informacija" } },
            { "step.single", new[] { "CPU, single core", "Procesorius, vienas branduolys" } },
            { "step.multi", new[] { "CPU, all cores", "Procesorius, visi branduoliai" } },
            { "step.memory", new[] { "Memory", "Atmintis" } },
            { "step.disk", new[] { "Disk", "Diskas" } },
            { "step.hardware", new[] { "Processor and memory", "Procesorius ir atmintis" } },
            { "step.disks", new[] { "Disks", "Diskai" } },
            { "step.battery", new[] { "Battery", "Baterija" } },
            { "step.devices", new[] { "Monitors, printers and display adapters", "Monitoriai, spausdintuvai ir vaizdo plokštės" } },
            { "step.software", new[] { "Installed software", "Įdiegtos programos" } },

            // Benchmark result
            { "bench.eyebrow", new[] { "Benchmark complete", "Testas baigtas" } },
            { "bench.title", new[] { "Benchmark score", "Našumo įvertinimas" } },
            { "bench.points", new[] { "points", "taškai" } },
            { "bench.subscores", new[] { "Sub-scores", "Dalinių testų balai" } },
            { "bench.footnote", new[] { "1000 points = the reference figure of each test. Weights: single core 40 %, all cores 25 %, memory 20 %, disk 15 %.", "1000 taškų = kiekvieno testo atskaitos rezultatas. Svoriai: vienas branduolys 40 %, visi branduoliai 25 %, atmintis 20 %, diskas 15 %." } },
            { "bench.cpu", new[] { "CPU", "Procesorius" } },
            { "bench.ram", new[] { "RAM", "Atmintis" } },
            { "bench.disk", new[] { "Disk", "Diskas" } },
            { "bench.os", new[] { "System", "Sistema" } },
            { "bench.temp", new[] { "Temperature", "Temperatūra" } },
            { "bench.noSensor", new[] { "No sensor found", "Jutiklis nerastas" } },
            { "bench.peak", new[] { "Peak {0} °C ({1})", "Daugiausia {0} °C ({1})" } },
            { "bench.single", new[] { "CPU, single core", "CPU, vienas branduolys" } },
            { "bench.multi", new[] { "CPU, all cores", "CPU, visi branduoliai" } },
            { "bench.memory", new[] { "Memory", "Atmintis" } },
            { "bench.diskScore", new[] { "Disk", "Diskas" } },
            { "cmp.none", new[] { "No comparison data for this score.", "Nėra duomenų palyginimui." } },
            { "cmp.top", new[] { "Among the fastest 10 % of PCs.", "Tarp 10 % greičiausių kompiuterių." } },
            { "cmp.bottom", new[] { "Among the slowest 10 % of PCs.", "Tarp 10 % lėčiausių kompiuterių." } },
            { "cmp.faster", new[] { "Faster than {0} % of measured PCs.", "Greitesnis nei {0} % kompiuterių." } },
            { "cmp.delta", new[] { "{0} vs {1}", "{0} nuo {1}" } },
            { "cmp.legend", new[] { "Markers: {0}", "Žymos: {0}" } },
            { "cmp.legend.cpu", new[] { "{0} average ({1})", "{0} vidurkis ({1})" } },
            { "cmp.legend.memory", new[] { "{0} memory", "{0} atmintis" } },
            { "cmp.legend.disk", new[] { "{0} disk", "{0} diskas" } },
            { "cmp.legend.none", new[] { "No reference rows match this PC.", "Šiam kompiuteriui tinkamų palyginimo eilučių nėra." } },
            { "cmp.legend.noCpu", new[] { "This CPU has fewer than {0} samples, so it has no marker.", "Šio procesoriaus matavimų mažiau nei {0}, todėl žymos nėra." } },
            { "cmp.data", new[] { "Data: {0}, {1}.", "Duomenys: {0}, {1}." } },

            // Inventory result
            { "inv.eyebrow", new[] { "Inventory complete", "Inventorius surinktas" } },
            { "inv.installed", new[] { "installed {0}", "įdiegta {0}" } },
            { "inv.year", new[] { "{0} ({1} y old)", "{0} m. ({1} m. senumo)" } },
            { "inv.note", new[] { "Every detail is in the saved JSON file.", "Visa informacija – išsaugotame JSON faile." } },
            { "inv.cpu", new[] { "Processor", "Procesorius" } },
            { "inv.ram", new[] { "Memory", "Atmintis" } },
            { "inv.disks", new[] { "Disks", "Diskai" } },
            { "inv.battery", new[] { "Battery", "Baterija" } },
            { "inv.monitors", new[] { "Monitors", "Monitoriai" } },
            { "inv.software", new[] { "Software", "Programos" } },
            { "inv.system", new[] { "system", "sisteminis" } },
            { "inv.noBattery", new[] { "No battery", "Baterijos nėra" } },
            { "inv.batteryLow", new[] { "Worn, replace soon", "Nusidėvėjusi, verta keisti" } },
            { "inv.batteryGood", new[] { "Good condition", "Gera būklė" } },
            { "inv.batteryUnknown", new[] { "Health unknown", "Būklė nežinoma" } },

            // Burn-in
            { "burn.title", new[] { "Burn-in", "Apkrovos testas" } },
            { "burn.note", new[] { "It runs until you press Stop. Watch the temperature and the clock speed.", "Vyksta, kol paspausite „Stabdyti“. Stebėkite temperatūrą ir dažnį." } },
            { "burn.done", new[] { "Burn-in finished", "Baigta" } },
            { "burn.stopConfirm", new[] { "Stop the burn-in and save the result?", "Sustabdyti apkrovos testą ir išsaugoti rezultatą?" } },
            { "burn.mode.single", new[] { "One core", "Vienas branduolys" } },
            { "burn.mode.all", new[] { "All cores", "Visi branduoliai" } },
            { "burn.elapsed", new[] { "Elapsed", "Trukmė" } },
            { "burn.temp", new[] { "Temperature", "Temperatūra" } },
            { "burn.battery", new[] { "Battery", "Baterija" } },
            { "burn.clock", new[] { "Clock", "Dažnis" } },
            { "burn.load", new[] { "Load", "Apkrova" } },
            { "burn.loadDetail", new[] { "{0} · 100 %", "{0} · 100 %" } },
            { "burn.avgHash", new[] { "Average {0} MB/s", "Vidurkis {0} MB/s" } },
            { "burn.tempDetail", new[] { "Peak {0} · avg {1}", "Maks. {0} · vid. {1}" } },
            { "burn.noSensor", new[] { "No sensor", "Be jutiklio" } },
            { "burn.noSensorDetail", new[] { "No CPU reading", "Nėra CPU rodmenų" } },
            { "burn.charging", new[] { "Charging", "Kraunama" } },
            { "burn.discharging", new[] { "On battery", "Iš baterijos" } },
            { "burn.batteryRun", new[] { "{0} → {1} %", "{0} → {1} %" } },
            { "burn.drain", new[] { "−{0} %/h", "−{0} %/val." } },
            { "burn.noBattery", new[] { "No battery", "Nėra" } },
            { "burn.clockDetail", new[] { "{0}–{1} GHz", "{0}–{1} GHz" } },
            { "burn.clockNominal", new[] { "Nominal {0} GHz", "Nominalus {0} GHz" } },
            { "burn.noClock", new[] { "No reading", "Nėra" } },
            { "burn.chartTemp", new[] { "CPU temperature", "CPU temperatūra" } },
            { "burn.chartBattery", new[] { "Battery", "Baterija" } },
            { "burn.chartEmpty", new[] { "Waiting for the first samples…", "Laukiama pirmųjų matavimų…" } },
            { "burn.chartNoTemp", new[] { "No temperature sensor: only the battery is charted. Run LibreHardwareMonitor for CPU readings.", "Temperatūros jutiklio nėra: rodoma tik baterija. CPU temperatūrai paleiskite LibreHardwareMonitor." } },

            // Plurals
            { "cmp.runs", new[] { "run|runs", "matavimas|matavimai|matavimų" } },
            { "cmp.samples", new[] { "sample|samples", "mėginys|mėginiai|mėginių" } },
            { "inv.cores", new[] { "core|cores", "branduolys|branduoliai|branduolių" } },
            { "inv.threads", new[] { "thread|threads", "gija|gijos|gijų" } },
            { "inv.modules", new[] { "module|modules", "modulis|moduliai|modulių" } },
            { "inv.diskCount", new[] { "disk|disks", "diskas|diskai|diskų" } },
            { "inv.cycles", new[] { "cycle|cycles", "ciklas|ciklai|ciklų" } },
            { "inv.printers", new[] { "printer|printers", "spausdintuvas|spausdintuvai|spausdintuvų" } },
            { "inv.adapters", new[] { "display adapter|display adapters", "vaizdo plokštė|vaizdo plokštės|vaizdo plokščių" } }
        };

        // The text in the current language; English, then the key itself, when it is missing.
        public static string T(string key)
        {
            string[] texts;
            // An unknown key returns the key itself, so a missing entry shows on screen as its key
            // instead of throwing.
            if (!Texts.TryGetValue(key, out texts))
            {
                return key;
            }
            // A null or empty Lithuanian text falls back to English, so an entry may leave that
            // column blank.
            return Language == "lt" && !string.IsNullOrEmpty(texts[1]) ? texts[1] : texts[0];
        }

        /// <summary>
        /// Formats with the invariant culture, so numbers in the arguments use a dot as the decimal
        /// separator in both languages. For example, F("cmp.faster", 87) gives "Faster than 87 % of
        /// measured PCs." string.Format throws FormatException when a placeholder index goes beyond
        /// the arguments given.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, T(key), args);
        }

        // "3 cores" / "3 branduoliai".
        public static string Plural(long n, string key)
        {
            // When the text has no |, forms has a single element and every count uses it, as the
            // Min below ensures.
            string[] forms = T(key).Split('|');
            int form;
            // The form is chosen from the absolute value, so -3 takes the same noun as 3, while
            // Number still prints the minus sign.
            long abs = Math.Abs(n);
            // The three-way rule applies only when the Lithuanian text really has three forms;
            // otherwise the English one-or-other rule is used.
            if (Language == "lt" && forms.Length >= 3)
            {
                // teen covers 11 to 19 after reducing mod 100, so 111 and 212 count as teens as
                // well.
                bool teen = abs % 100 >= 11 && abs % 100 <= 19;
                // Traces: 1, 21 and 101 give form 0 (matavimas); 2, 25 and 122 give form 1
                // (matavimai); 10, 12, 20 and 111 give form 2 (matavimų). Zero ends in 0, so it
                // also takes form 2.
                form = abs % 10 == 1 && !teen ? 0 : (abs % 10 >= 2 && !teen ? 1 : 2);
            }
            else
            {
                // Only exactly 1 is singular, so 0 gives "0 cores" and 2 gives "2 cores".
                form = abs == 1 ? 0 : 1;
            }
            // Min keeps the index inside forms when a text has fewer forms than the rule picked; a
            // two-form text asked for form 2 uses its last form.
            return Number(n) + " " + forms[Math.Min(form, forms.Length - 1)];
        }

        // Whole number grouped by thousands: "12,345" in English, "12 345" (no-break space) in Lithuanian.
        public static string Number(double value)
        {
            // The invariant NumberFormat is read-only, so a clone is changed instead. Only the
            // group separator differs between the languages.
            NumberFormatInfo format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            format.NumberGroupSeparator = Language == "lt" ? "\u00A0" : ",";
            // Rounds half away from zero before formatting, so 2.5 gives 3 and -2.5 gives -3. The
            // pattern shows no decimals, so 1234567.4 gives 1,234,567 in English.
            return Math.Round(value, MidpointRounding.AwayFromZero).ToString("#,0", format);
        }
    }
}
