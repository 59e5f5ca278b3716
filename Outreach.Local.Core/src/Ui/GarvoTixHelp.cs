/*
 * Holds the program's built-in help as one fixed list of topics. Each topic is built from seven
 * arguments, in the order used throughout: a short id, a title, a path to where it lives in the
 * window, an answer, one space-separated string of keywords, a list of phrases a user might type,
 * and a list of ids of other topics. The list is built once, when the class is first used, and is
 * never changed after that. The related-id lists only ever name ids that appear in this same list,
 * so the topics can be followed from one to another.
 */
namespace Outreach.Local.Core.Ui;

/// <summary>What GarvoTix can tell the person using it, and the words they ask it with.</summary>
/// <remarks>
/// <para>
/// A topic's keywords are the words a user asks with, rather than things the program decided
/// the user ought to want.
/// </para>
/// <para>
/// Every topic says what the thing DOES, not where to find it in this window; the path beside
/// it says where.
/// </para>
/// </remarks>
public static class GarvoTixHelp
{
    /// <summary>
    /// Each of the 42 ids is unique. Each related id names another topic in this list, and no topic
    /// names itself. A new topic must keep both rules, so its id must not clash with an existing
    /// one and its related ids must already exist here. An empty related list, as the hex topic
    /// has, is allowed. The same keyword can appear in several topics, as "clock" does. The
    /// property has only a getter and is typed as IReadOnlyList, so a caller cannot replace the
    /// list and is given no way to add or remove topics. The entries are grouped under the section
    /// headings only for reading.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } =
    [
        // --- Finding the equipment --------------------------------------------

        new("find-boxes", "Find my boxes", "Readers > Discover",
            "Boxes on the network find themselves: GarvoTix sweeps for them every two seconds "
                + "and puts what it finds into the grid. Press Discover to sweep the serial ports "
                + "as well, for the dongle on whatever port Windows has given it today.",
            "find discover search look boxes box dongle port network missing gone cannot see automatic",
            ["find my boxes", "find the dongle", "box not found", "cannot see my box"],
            ["connect-all", "timing-point"]),

        new("connect-all", "Connect every box", "Readers > Connect all",
            "Press Connect all to connect every box in the grid, and Stop all to drop them. "
                + "A box needs a timing point before it connects.",
            "connect all every boxes link join stop all disconnect",
            ["connect all", "connect the boxes", "stop all"],
            ["connect-one", "timing-point"]),

        new("connect-one", "Connect one box", "Readers > the grid",
            "On a row, type its address or dongle port and its timing point, then press Connect at the end of that row.",
            "connect one single box row address ip port dongle bluetooth type",
            ["connect a box", "connect one box", "box to the grid"],
            ["timing-point", "find-boxes"]),

        new("link-column", "What the Link column shows", "Readers > the grid > Link",
            "The badge says how the box is reached: LAN, Bluetooth through a dongle, or the "
                + "cloud (i.e. 4G). A box on the cloud is not reached from this machine at all: "
                + "it reports in to Podium Cloud, and its reads are fetched from there.",
            "link column badge icon lan bluetooth cloud 4g cellular mobile how reached transport",
            ["what does the link column mean", "link badge", "box on the cloud", "box on 4g"],
            ["connect-one", "legacy-4g"]),

        new("box-type", "What kind of box this is", "Readers > the grid > Type",
            "The Type column says Ultra, Joey or Echo, with the box's firmware version on the "
                + "tooltip. Only a Discover sweep on the same network tells an Ultra from a Joey, "
                + "so a box that has only reported over 4G shows Ultra/Joey until it has been "
                + "discovered once, and is remembered after that.",
            "type kind model ultra joey echo which box what box firmware version tooltip hover column",
            ["what kind of box is this", "is this an ultra or a joey", "which box is this",
             "what firmware is my box on"],
            ["find-boxes", "box-settings"]),

        new("timing-point", "Give a box its timing point", "Readers > the grid > Timing point",
            "Type the point in the Timing point column on the box's row, spelt exactly as the "
                + "event names it. A box without one will not connect.",
            "timing point point name finish start split column needs",
            ["timing point", "needs a timing point", "which point"],
            ["connect-one", "pull-event"]),

        new("start-stop", "Start or stop a box reading", "Readers > click the box's row > Start or Stop",
            "Click the box's row, then Start or Stop. A reader stops itself after two and a half minutes, so start it for the race, not when you set up.",
            "start stop reading read box begin end turn on off",
            ["start the box", "stop the box", "start reading", "stop reading", "box stopped reading"],
            ["beeper", "query-state"]),

        new("beeper", "Turn a box's beeper on or off", "Readers > click the box's row > Beeper",
            "Click the box's row, then Beeper.",
            "beeper beep sound noise buzzer quiet mute",
            ["beeper"],
            ["start-stop"]),

        new("query-state", "What is a box doing", "Readers > the State column",
            "The State column already says. GarvoTix asks every connected box every ten "
                + "seconds, and again straight after a Start or a Stop, so there is no button to press.",
            "query state status what doing check box",
            ["query state", "what is the box doing"],
            ["box-clock", "start-stop"]),

        new("box-clock", "Check a box's clock", "Readers > click the box's row > Query Clock",
            "GarvoTix asks every box for its clock as it connects and every thirty seconds "
                + "after, and the Box clock column shows it - cloud boxes too, red past two "
                + "seconds and said out loud past five. THIS IS THE CLOCK THAT STAMPS THE READS, "
                + "so a box that has never had a GPS fix stamps everything from a clock nobody "
                + "set - click the row and press Set clock to correct it.",
            "clock rtc time box gps check query",
            ["box clock", "query rtc", "check the clock"],
            ["set-clocks", "by-hand"]),

        new("set-clocks", "Set box clocks from the PC", "Readers > click the box's row > Set clock... (or Set all clocks from PC...)",
            "Set clock corrects the one box the row is on; Set all clocks from PC does the "
                + "whole fleet. Both overwrite the clock that stamps the reads, so on a box "
                + "with a working GPS fix they make the time worse - use them where GPS is not "
                + "working. Set from internet time where this PC has it.",
            "set clocks clock pc time gps sync all boxes fallback ntp internet atomic",
            ["set all clocks", "set the clocks", "no gps"],
            ["box-clock", "by-hand"]),

        new("reader-order", "Put the readers in course order", "Readers > drag a row",
            "Drag a reader's row to where it belongs on the course, start first and finish last. "
                + "The order is remembered, and the timing point table underneath follows it, so "
                + "both read down the course instead of alphabetically.",
            "order sort drag move rearrange reorder course slots timing point table",
            ["reorder the readers", "put them in order", "drag a reader"],
            ["timing-point", "zero-counts"]),

        new("stored-reads", "Clear this machine's database", "Settings > Clear stored reads...",
            "Settings says what is held - how many reads, from how many boxes, over what dates - "
                + "and Clear stored reads empties the lot. Reads older than sixty days go "
                + "automatically when GarvoTix starts, and every box keeps its own log either way, "
                + "so a read removed here can still be rewound.",
            "clear delete database disk space storage purge retention old reads sixty 60 days housekeeping",
            ["clear the database", "free up disk", "delete old reads"],
            ["rewind", "export"]),

        // --- Reads -------------------------------------------------------------

        new("antenna", "Which antenna read a chip", "Readers > the reads list at the bottom",
            "The Antenna column in the reads list says which of the box's aerials picked that "
                + "chip up. It is blank for a read fetched from the cloud, because the server "
                + "does not carry it.",
            "antenna aerial which one read chip column reads list",
            ["which antenna", "antenna column"],
            ["box-settings", "box-clock"]),

        new("reads-count", "Reads and Last read on a row", "Readers > the Reads and Last read columns",
            "Both are a running total for the session, not for the connection. Disconnect a box "
                + "and the figures stay; connect it again and the count carries on rather than "
                + "starting from nothing.",
            "reads count last read zero reset disconnect reconnect total number",
            ["reads went to zero", "reads column", "last read"],
            ["connect-one", "zero-counts"]),

        new("rewind", "Get reads back off a box", "Readers > click the box's row > Rewind...",
            "Click the box's row, then Rewind... to have it send its reads again. Stop rewind ends it.",
            "rewind resend send again missing reads recover lost box",
            ["resend reads", "missing reads", "rewind"],
            ["by-hand", "export"]),

        new("clear-grid", "Clear the grid", "Readers > Clear grid",
            "Press Clear grid for one blank row. It tidies the screen and deletes nothing: stored reads are untouched.",
            "clear grid empty reset rows tidy fresh",
            ["clear the grid"],
            ["remember-readers"]),

        new("zero-counts", "Start the counts again", "Readers > Clear table",
            "Press Clear table to count the timing points from now. It deletes nothing, and Show all brings the old numbers back.",
            "clear table zero counts reset count numbers again today show all timing point",
            ["clear the table", "clear table", "zero counts", "reset the counts"],
            ["clear-grid"]),

        new("export", "Export reads to a file or scoring package", "Readers > Export...",
            "Press Export..., choose a preset format and check its sample lines, pick From and To, then Write a file or Send to the database. An export only reads; it changes nothing.",
            "export file csv scoring package racetec write send reads out save",
            ["export reads", "write a file", "export to racetec"],
            ["sql-server", "rewind"]),

        new("silence", "Silence the reader not responding alarm", "The alert",
            "Press Silence on the alert. It stops the noise, not the problem: the box has still gone quiet.",
            "silence alarm alert noise not responding beeping sound quiet",
            ["reader not responding", "silence the alarm", "going off", "keeps beeping"],
            ["start-stop", "query-state"]),

        // --- Scoring: getting an event and its people in, and shipping the race ------

        new("advanced", "Show the Scoring tab", "Settings > Advanced settings",
            "Tick Advanced settings on the Settings tab. Unticking it only tidies the window; nothing stops working.",
            "scoring tab missing advanced settings hidden show",
            ["no scoring tab", "advanced settings", "scoring tab missing"],
            ["pull-event", "gun"]),

        new("pull-event", "Get the event onto this PC", "Scoring > Field",
            "Press Fetch list, choose your event in the Event list, then Pull this event. Do it before you lose signal: it brings the entrants, their chips and the gun.",
            "get pull fetch download event entrants field entries list before signal offline",
            ["pull the event", "get the entrants", "fetch list", "download the event"],
            ["import-file", "gun"]),

        new("chips", "Give entrants their chips", "The Podium website > your event > Race setup > Entrants",
            "Chips are handed out on the Podium website, under the event's Entrants. Pull the event onto this PC afterwards to bring them here; a desk entry takes its chip as you add it.",
            "allocate assign give issue hand out chips chip codes tags transponders entrants runners",
            ["allocate chips", "chip codes", "give runners chips", "chips to entrants"],
            ["pull-event", "desk-entry"]),

        new("import-file", "Load the field from a file", "Scoring > Field > Import from file...",
            "Import from file... reads a field from a file. It is the last resort: it brings none of the chips, gun or waves that pulling the event does.",
            "import file csv field entrants spreadsheet",
            ["import from file", "field from a file"],
            ["pull-event"]),

        new("gun", "Set the race, gun and finish", "Scoring > Scoring",
            "Pick the Race, set the Gun (Now stamps it as the field goes), choose the Finish point, then Save. Nothing is scored until the gun and the finish are both set.",
            "gun start time race finish split set save now stamp nothing scores",
            ["set the gun", "start time", "nothing scores", "which finish"],
            ["waves-cloud", "by-hand"]),

        new("waves-cloud", "Send wave starts to the cloud", "Scoring > Scoring > Send wave starts to the cloud",
            "Wave starts in the cloud shows what the cloud has, and Send wave starts to the cloud sends the guns. The gun above is what this PC scores by; the wave list is what the cloud scores by.",
            "wave waves starts cloud send guns online staggered",
            ["wave starts", "send the gun to the cloud"],
            ["gun", "course-cloud"]),

        new("course-cloud", "Send the timing points to the cloud", "Scoring > Scoring > Send course to the cloud",
            "Press Send course to the cloud.",
            "course timing points send cloud upload",
            ["send course", "timing points to the cloud"],
            ["check-cloud"]),

        new("check-cloud", "Check this PC against the cloud", "Scoring > Scoring > Check against the cloud",
            "Press Check against the cloud to compare what this PC holds with the cloud.",
            "check compare cloud same match differences sync",
            ["check against the cloud", "compare with the cloud"],
            ["course-cloud", "waves-cloud"]),

        new("desk-entry", "Add somebody on the day", "Scoring > Scoring > Add at the desk",
            "Under Add at the desk fill in No., Name, Born dd/mm/yyyy, Chip and Cat, press Add, then Send desk entries to the cloud. The date of birth is required.",
            "add late entry desk day entrant new enter walk up",
            ["late entry", "add at the desk", "add a runner", "entry on the day"],
            ["pull-event"]),

        // --- Scoring: every finish scores, even with a dead chip ----------------------

        new("by-hand", "Type a missed time or correct a box clock", "Scoring > Scoring > By hand: missed times and clocks",
            "Press By hand: missed times and clocks to type a time nobody caught, or to correct a box whose clock was wrong.",
            "missed time manual hand type finish clock wrong correct missing",
            ["missing time", "missed time", "by hand", "clock was wrong", "add a time"],
            ["box-clock", "rewind"]),

        // --- On phones and tablets ----------------------------------------------------

        new("race-screen", "Show the race on phones and tablets", "Scoring > Race screen",
            "Tick Serve the race to phones and tablets on this network and set the Port. It is for scoring with no internet: devices on the same network watch, and cannot change anything.",
            "race screen phones tablets serve network show display wifi internet watch",
            ["race screen", "on phones", "on tablets"],
            ["gun"]),

        new("remember-readers", "Open with last time's readers", "Settings > General",
            "Tick Remember readers between sessions. Untick it for an empty grid; the readers are kept.",
            "remember readers boxes between sessions grid empty last time keep",
            ["remember readers"],
            ["clear-grid"]),

        new("hex", "Show chip codes in hex", "Settings > General",
            "Tick Output chip code in HEX. It changes how readers on the network show a code, not the chip.",
            "hex hexadecimal decimal chip display format",
            ["in hex", "hexadecimal"],
            []),

        // --- Sending reads anywhere but back to Podium Cloud --------------------------

        new("cloud-server", "Send reads to the cloud timing server", "Settings > Advanced settings > Cloud timing server",
            "Fill in the Address, Account and Password, press Test connection, then tick Send reads "
                + "to this server as they arrive.",
            "cloud server timing send reads online address account password connection website",
            ["cloud timing server", "send reads to the cloud", "reads not reaching the server"],
            ["send-outstanding", "local-server"]),

        new("local-server", "Send reads to a local timing server", "Settings > Advanced settings > Local timing server",
            "Fill in the Address, Account and Password, press Test connection, then tick Send reads "
                + "to this server as they arrive.",
            "local server timing send reads venue address account password connection",
            ["local timing server"],
            ["cloud-server"]),

        new("send-outstanding", "Send reads that did not get through", "Settings > Advanced settings > Cloud timing server",
            "Press Send everything outstanding on the server that missed them.",
            "outstanding send again reads did not get through missing catch up retry",
            ["send everything outstanding", "did not get through"],
            ["cloud-server"]),

        new("legacy-4g", "See boxes reporting over 4G", "Settings > Advanced settings > the older 4G server",
            "Sign in to the older 4G server, then tick Show boxes reporting through the server "
                + "to put them in the grid.",
            "4g boxes reporting server old older sign show grid cellular mobile",
            ["4g boxes", "boxes over 4g", "reporting through the server"],
            ["add-mac"]),

        new("add-mac", "Follow one box through the 4G server", "Settings > Advanced settings > Add box by MAC",
            "Type the box's six-character identity, which is the MAC address shown on the "
                + "Echo's Networking screen, beside Add box by MAC, then Add.",
            "add box mac follow one 4g device key address",
            ["add box by mac", "by mac"],
            ["legacy-4g"]),

        // --- Your own SQL Server, box settings, live export and updates ----------

        new("sql-server", "Send reads into your own SQL Server database",
            "Settings > Advanced settings > 3rd Party Server",
            "Fill in Server, Database, the sign-in and the Procedure, press Test connection, "
                + "then tick Send reads to this database as they arrive. Table and procedure... "
                + "shows the script the database needs.",
            "sql server database 3rd third party racetec own scoring procedure send reads",
            ["sql server", "racetec", "third party server", "3rd party server"],
            ["export"]),

        new("box-settings", "Read or change a box's own settings", "Readers > the selected box > Box settings...",
            "Select the box and press Box settings... It asks the box and lists only the settings "
                + "that box will actually take back, with When it can be set saying whether the box "
                + "has to be stopped first. Double-click a row to change it, then Apply changes, "
                + "or Re-read to ask the box again.",
            "box settings antenna antennas power address lan server port apn gateway dns time zone box number configure configuration change read older ultra joey greyed missing",
            ["box settings", "change the antennas", "change a box's power", "configure a box",
             "change the lan server", "change the port"],
            ["box-type", "find-boxes", "connect-one"]),

        new("live-export", "Keep writing reads to a file during the race", "Readers > Export... > Keep writing live...",
            "Press Export..., then Keep writing live... and pick a file, and it keeps writing as "
                + "reads arrive, for a commentary box or a scoreboard reading the other end. A "
                + "file that already exists is joined, not overwritten, so two boxes on one point "
                + "share a file and a restart carries on with it.",
            "live export keep writing file commentary scoreboard during race continuous append join",
            ["keep writing live", "live export", "write reads as they arrive"],
            ["export", "sql-server"]),

        new("version", "Which version this is, and updating", "The window title",
            "The version is on the window. GarvoTix checks for itself whether a newer one exists "
                + "and says so when there is. It installs from a single file, with no .NET to "
                + "install first and no administrator rights.",
            "version update upgrade newer latest build install installer setup which version",
            ["what version is this", "is there an update", "how do I update"],
            ["remember-readers"]),
    ];
}
