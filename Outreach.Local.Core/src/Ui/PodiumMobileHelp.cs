// The cards behind Podium Mobile's Help screen.
//
// Every job a helper does on the phone is here twice: once as the words a person
// types when they are stuck, and once, in Keywords, as the words the search looks
// for.
//
// A job a helper cannot do on a phone is still here, saying so and saying where it
// can be done at all. If it were left out, a search would turn up nothing and look
// the same as having asked the wrong question.

namespace Outreach.Local.Core.Ui;

/// <summary>
/// Holds the Help screen's cards as one fixed list, built once by a static property initializer and
/// offered only for reading; the class has no search or lookup code of its own. Each HelpTopic
/// pairs a Title, a path in Where and the answer in Say with two kinds of match text: Ask, a single
/// space-separated string of loose words, and Phrases, short multi-word strings. See lists the ids
/// of related cards. The "hex" card gives See an empty array rather than null, so code that follows
/// See links never meets a null here.
/// </summary>
public static class PodiumMobileHelp
{
    /// <summary>
    /// Cards point at each other only through the id strings in See, so an id is a
    /// cross-reference as well as a label. Every id named in a See here belongs to a card in
    /// this list, and no two cards share an id. Renaming or removing a card means finding every
    /// See that names it: "rewind", for instance, is named by "stop-rewind", "reading-alarm"
    /// and "hand-times".
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } = new[]
    {
        new HelpTopic(
            Id: "find-boxes",
            Title: "Find my boxes",
            Where: "Boxes",
            Say: "Nothing to press: the phone keeps looking and puts each box it " +
                  "finds into a free slot, and connects it.",
            Ask: "find discover search look boxes box connect missing where",
            Phrases: new[] { "find my boxes", "connect the boxes", "connect a box" },
            See: new[] { "nothing-found", "add-box" }),

        new HelpTopic(
            Id: "nothing-found",
            Title: "The phone finds no boxes",
            Where: "The status line at the top",
            Say: "Turn Bluetooth on, and Location too on phones older than Android " +
                  "12, then close Podium Mobile and open it again. The message says " +
                  "Scan, but reopening the app is what starts the search.",
            Ask: "finds nothing no boxes found bluetooth location scan search " +
                      "nothing showing empty",
            Phrases: new[]
            {
                "finds nothing", "no boxes found", "press scan", "scan button",
                "bluetooth",
            },
            See: new[] { "find-boxes", "add-box" }),

        new HelpTopic(
            Id: "add-box",
            Title: "Add a box by its network address",
            Where: "Add, at the bottom",
            Say: "Press Add and type the box's network address. It is for a box that " +
                  "will not turn up by itself, usually because the wifi is not " +
                  "passing the search between devices.",
            Ask: "add box network address ip wifi manually type not turning up",
            Phrases: new[] { "add a box", "network address", "by ip" },
            See: new[] { "find-boxes", "nothing-found" }),

        new HelpTopic(
            Id: "start-stop",
            Title: "Start or stop a box reading",
            Where: "Boxes > the box's row > Start or Stop",
            Say: "On the box's row press Start or Stop; they show once a UHF reader is " +
                  "connected. A reader stops itself after two and a half minutes, so " +
                  "start it for the race.",
            Ask: "start stop reading read box begin end turn on off",
            Phrases: new[]
            {
                "start the box", "stop the box", "start reading", "stop reading",
            },
            See: new[] { "reading-alarm", "beeper" }),

        new HelpTopic(
            Id: "beeper",
            Title: "Turn a box's beeper on or off",
            Where: "Boxes > the box's row > Beeper",
            Say: "On the box's row press Beeper on or Beeper off.",
            Ask: "beeper beep sound noise buzzer quiet mute",
            Phrases: new[] { "beeper" },
            See: new[] { "start-stop" }),

        new HelpTopic(
            Id: "timing-point",
            Title: "Give a slot its timing point",
            Where: "Boxes > the slot's row > the point name",
            Say: "Tap the point name on the slot's row, type the point under " +
                  "Timing point for slot, then Set. Give every slot one, or its reads " +
                  "have nowhere to be filed.",
            Ask: "timing point point name finish start split slot name set",
            Phrases: new[] { "timing point", "name the point", "which point" },
            See: new[] { "box-clock", "finish-point" }),

        new HelpTopic(
            Id: "box-clock",
            Title: "Correct a box's clock",
            Where: "Boxes > the box's own row > the point name",
            Say: "Where several boxes share a slot, each has its own row: tap the " +
                  "point name on that row and set how far out its clock is. A box " +
                  "alone in its slot is corrected in GarvoTix, under By hand: missed " +
                  "times and clocks.",
            Ask: "clock time wrong box correct fix out behind ahead offset",
            Phrases: new[] { "box clock", "clock is wrong", "correct the clock", "time is out" },
            See: new[] { "timing-point", "hand-times" }),

        new HelpTopic(
            Id: "reads",
            Title: "See the reads as they arrive",
            Where: "Reads",
            Say: "The Reads screen shows chips as they go past. Use the bottom " +
                  "left button to get there.",
            Ask: "reads arriving chips going past see live coming in",
            Phrases: new[] { "see the reads", "reads arriving", "is it reading" },
            See: new[] { "screens", "results" }),

        new HelpTopic(
            Id: "rewind",
            Title: "Get reads back off a box",
            Where: "Boxes > the box's row > Rewind",
            Say: "Press Rewind on the box and choose how far back: the last 15 " +
                  "minutes, the last hour, the last 3 hours, since midnight, or " +
                  "pick the start and end. Fill the holes and Everything can run a " +
                  "very long time.",
            Ask: "rewind resend send again missing reads recover lost box get back",
            Phrases: new[]
            {
                "resend reads", "missing reads", "get reads back", "rewind",
            },
            See: new[] { "stop-rewind", "hand-times" }),

        new HelpTopic(
            Id: "stop-rewind",
            Title: "Stop a rewind that is running",
            Where: "Boxes > the box's row > Rewind",
            Say: "Press Rewind on the box again; Stop the rewind that is running is at " +
                  "the top. Whatever arrived before the stop is kept.",
            Ask: "stop rewind cancel running too long",
            Phrases: new[] { "stop the rewind", "cancel the rewind" },
            See: new[] { "rewind" }),

        new HelpTopic(
            Id: "reading-alarm",
            Title: "The phone said a box stopped reading",
            Where: "Boxes > the box's row",
            Say: "The phone says it out loud when a box stops reading. Find that box's " +
                  "row and press Start.",
            Ask: "stopped reading alarm voice says spoke tone warning quiet box",
            Phrases: new[] { "stopped reading", "the phone said", "phone is talking" },
            See: new[] { "start-stop", "rewind" }),

        new HelpTopic(
            Id: "screens",
            Title: "Move between the screens",
            Where: "The button at the bottom left",
            Say: "The bottom left button is labelled with the screen it goes to next, " +
                  "not the one you are on. It goes round Boxes, Reads, Result and Log.",
            Ask: "screens screen move switch change page button wrong screen " +
                      "next reads result log boxes",
            Phrases: new[]
            {
                "change screen", "wrong screen", "get back to the boxes",
                "pressed reads", "pressed result",
            },
            See: new[] { "reads", "results" }),

        new HelpTopic(
            Id: "choose-race",
            Title: "Choose the race",
            Where: "Result > Choose race",
            Say: "On the Result screen press Choose race. With nothing on the phone " +
                  "yet, press Fetch from server and pick the event; for another " +
                  "event, Fetch another.",
            Ask: "choose pick select race event fetch server download",
            Phrases: new[] { "choose race", "choose the race", "pick the race", "fetch from server" },
            See: new[] { "fetch-event", "finish-point" }),

        new HelpTopic(
            Id: "fetch-event",
            Title: "Get the event onto the phone",
            Where: "Result > Choose race > Fetch from server",
            Say: "On the Result screen press Choose race, then Fetch from server and " +
                  "pick the event. It stays on the phone, so fetch before you lose " +
                  "signal.",
            Ask: "get fetch download event entrants field entries onto phone " +
                      "before signal offline",
            Phrases: new[]
            {
                "get the event", "fetch the event", "download the event",
                "get the entrants",
            },
            See: new[] { "choose-race", "chips" }),

        new HelpTopic(
            Id: "chips",
            Title: "Give entrants their chips",
            Where: "The Podium website > your event > Race setup > Entrants",
            Say: "Chips are handed out on the Podium website, under the event's " +
                  "Entrants. Choose race, then Fetch from server, brings them to the " +
                  "phone.",
            Ask: "allocate assign give issue hand out chips chip codes tags " +
                      "transponders entrants runners",
            Phrases: new[]
            {
                "allocate chips", "chip codes", "give runners chips",
                "chips to entrants",
            },
            See: new[] { "fetch-event" }),

        new HelpTopic(
            Id: "finish-point",
            Title: "Choose which point is the finish",
            Where: "Result > Choose race",
            Say: "The first time you pick a race it asks Which point is the finish, " +
                  "and offers only points that have actually taken reads.",
            Ask: "finish point which line mat choose set race",
            Phrases: new[] { "which point is the finish", "set the finish" },
            See: new[] { "choose-race", "timing-point" }),

        new HelpTopic(
            Id: "results",
            Title: "See the results",
            Where: "Result",
            Say: "The Result screen is the race as it stands, worked out afresh " +
                  "each time you open it. Score again works it out on the spot.",
            Ask: "results result see show placings standings who won race",
            Phrases: new[]
            {
                "see the results", "who is winning", "show the results",
            },
            See: new[] { "rescore", "choose-race" }),

        new HelpTopic(
            Id: "rescore",
            Title: "Results are not up to date",
            Where: "Result > Score again",
            Say: "On the Result screen press Score again.",
            Ask: "score again rescore update refresh results not updating old stale",
            Phrases: new[] { "score again", "not updating", "results are wrong" },
            See: new[] { "results", "hand-times" }),

        new HelpTopic(
            Id: "hand-times",
            Title: "Add a time read off a watch",
            Where: "Result > Hand times > Add one",
            Say: "On the Result screen press Hand times, then Add one. Hand times " +
                  "lists every time typed in for the race.",
            Ask: "hand times watch manual typed missing time add finish afterwards missed",
            Phrases: new[]
            {
                "add a time", "missing time", "time off a watch", "hand times",
            },
            See: new[] { "by-hand", "rewind" }),

        new HelpTopic(
            Id: "log",
            Title: "See the log",
            Where: "Log",
            Say: "The Log screen, from the bottom left button, shows what the phone " +
                  "has been doing.",
            Ask: "log messages errors what happened diagnostics",
            Phrases: new[] { "see the log" },
            See: new[] { "send-log", "screens" }),

        new HelpTopic(
            Id: "by-hand",
            Title: "Hand the phone to a helper to take times",
            Where: "By hand, at the bottom",
            Say: "Press By hand, choose the race and point and set a PIN, then hand " +
                  "the phone over. They type the number and press TAKE; that moment " +
                  "is the time.",
            Ask: "by hand helper desk take times type numbers pin finish volunteer",
            Phrases: new[]
            {
                "by hand", "take times", "hand it to a helper", "desk screen",
            },
            See: new[] { "wave-start", "forgot-pin" }),

        new HelpTopic(
            Id: "wave-start",
            Title: "Stamp the gun on the phone",
            Where: "By hand > Wave start",
            Say: "On the By hand screen press Wave start as the wave goes. It sits " +
                  "well away from the number keys.",
            Ask: "gun wave start stamp time go now race started",
            Phrases: new[] { "wave start", "stamp the gun", "start the race" },
            See: new[] { "by-hand" }),

        new HelpTopic(
            Id: "forgot-pin",
            Title: "Forgotten the By hand PIN",
            Where: "By hand > Finish",
            Say: "Hold Finish down for ten seconds and it lets you out without the " +
                  "PIN. Every time already taken is kept.",
            Ask: "forgot forgotten pin locked stuck exit leave unlock",
            Phrases: new[]
            {
                "forgot the pin", "forgotten the pin", "locked out", "stuck on by hand",
            },
            See: new[] { "by-hand" }),

        new HelpTopic(
            Id: "server-settings",
            Title: "Send reads to the server",
            Where: "Settings > Timing server",
            Say: "Press Settings. Under Timing server fill in the address, Username " +
                  "and Password, press Test server, tick Send reads to the server, " +
                  "then Save.",
            Ask: "server send reads upload cloud timing username password " +
                      "test settings",
            Phrases: new[]
            {
                "send reads to the server", "set the server", "timing server",
            },
            See: new[] { "waiting-count" }),

        new HelpTopic(
            Id: "waiting-count",
            Title: "Are my reads sent?",
            Where: "The line under the status",
            Say: "The line under the status says what sending is doing and how many " +
                  "reads are waiting. Wait for it to reach zero before you pack up.",
            Ask: "sent sending waiting reads count zero pack up server not set kept here",
            Phrases: new[]
            {
                "are my reads sent", "reads waiting", "not set",
            },
            See: new[] { "server-settings" }),

        new HelpTopic(
            Id: "hex",
            Title: "Show chip codes in hex",
            Where: "Settings > General",
            Say: "Press Settings and tick Output chip codes in HEX under General. It " +
                  "changes how a code is shown, not the chip.",
            Ask: "hex hexadecimal decimal chip display format",
            Phrases: new[] { "in hex", "hexadecimal" },
            See: System.Array.Empty<string>()),

        new HelpTopic(
            Id: "send-log",
            Title: "Send the log to Fabrikam",
            Where: "Settings > Diagnostics",
            Say: "Press Settings, then Send log, or Share DB, under Diagnostics when " +
                  "Fabrikam asks for them.",
            Ask: "send log share db database diagnostics support rfid timing email",
            Phrases: new[] { "send log", "share db", "send the log" },
            See: new[] { "log" }),

        new HelpTopic(
            Id: "no-dongle",
            Title: "Use a dongle with the phone",
            Where: "Nowhere",
            Say: "A phone cannot use a dongle. It reaches boxes over its own " +
                  "Bluetooth, or over the network.",
            Ask: "dongle usb plug adapter",
            Phrases: new[] { "dongle" },
            See: new[] { "find-boxes", "add-box" }),

        // The phone's link to a box, shown on the box's row once the phone has
        // reached it over Bluetooth. RSSI is the phone's radio, not the mat's: it
        // says how far out the box is, so a red figure is the chip start or finish
        // becoming unreliable, and it changes well before the box goes quiet.
        new HelpTopic(
            Id: "signal",
            Title: "How strong the link to a box is",
            Where: "Boxes > the box's link line",
            Say: "A box reached over Bluetooth shows the phone's own signal to it, " +
                  "coloured green, yellow or red. Red is distance, and it shows " +
                  "before the box goes quiet rather than after: move closer, or put " +
                  "less between the phone and the box. It is the phone's view of " +
                  "the link, not what the mat is reading, and the figures are " +
                  "measured one box at a time so one a few seconds old is normal.",
            Ask: "signal strength rssi dbm weak red yellow green link bluetooth " +
                      "distance range drop",
            Phrases: new[]
            {
                "signal strength", "why is the link red", "weak signal",
                "how far can the phone be",
            },
            See: new[] { "find-boxes", "reading-alarm" }),

        new HelpTopic(
            Id: "version",
            Title: "Which version this phone is on",
            Where: "The title bar",
            Say: "The version is on the title bar beside the name. Podium Mobile also " +
                  "checks for itself whether a newer one exists and says so when there " +
                  "is.",
            Ask: "version update upgrade newer latest build which version apk",
            Phrases: new[]
            {
                "what version is this", "is there an update", "which build",
            },
            See: new[] { "send-log" }),
    };
}
