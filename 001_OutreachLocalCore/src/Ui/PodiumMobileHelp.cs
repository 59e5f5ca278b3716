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
/// The class holds data only, a fixed catalogue of cards. Topics is set by a static initializer, so
/// the list is built once when the type is first used and the same list comes back on every read.
/// </summary>
public static class PodiumMobileHelp
{
    /// <summary>
    /// Cards point at each other only through the id strings in seeAlso, so an id is a
    /// cross-reference as well as a label. Every id named in a seeAlso here belongs to a card in
    /// this list, and no two cards share an id. Renaming or removing a card means finding every
    /// seeAlso that names it: "rewind", for instance, is named by "stop-rewind", "reading-alarm"
    /// and "hand-times".
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } = new[]
    {
        new HelpTopic(
            id: "find-boxes",
            title: "Find my boxes",
            where: "Boxes",
            body: "Nothing to press: the phone keeps looking and puts each box it " +
                  "finds into a free slot, and connects it.",
            keywords: "find discover search look boxes box connect missing where",
            phrases: new[] { "find my boxes", "connect the boxes", "connect a box" },
            seeAlso: new[] { "nothing-found", "add-box" }),

        new HelpTopic(
            id: "nothing-found",
            title: "The phone finds no boxes",
            where: "The status line at the top",
            body: "Turn Bluetooth on, and Location too on phones older than Android " +
                  "12, then close Podium Mobile and open it again. The message says " +
                  "Scan, but reopening the app is what starts the search.",
            keywords: "finds nothing no boxes found bluetooth location scan search " +
                      "nothing showing empty",
            phrases: new[]
            {
                "finds nothing", "no boxes found", "press scan", "scan button",
                "bluetooth",
            },
            seeAlso: new[] { "find-boxes", "add-box" }),

        new HelpTopic(
            id: "add-box",
            title: "Add a box by its network address",
            where: "Add, at the bottom",
            body: "Press Add and type the box's network address. It is for a box that " +
                  "will not turn up by itself, usually because the wifi is not " +
                  "passing the search between devices.",
            keywords: "add box network address ip wifi manually type not turning up",
            phrases: new[] { "add a box", "network address", "by ip" },
            seeAlso: new[] { "find-boxes", "nothing-found" }),

        new HelpTopic(
            id: "start-stop",
            title: "Start or stop a box reading",
            where: "Boxes > the box's row > Start or Stop",
            body: "On the box's row press Start or Stop; they show once a UHF reader is " +
                  "connected. A reader stops itself after two and a half minutes, so " +
                  "start it for the race.",
            keywords: "start stop reading read box begin end turn on off",
            phrases: new[]
            {
                "start the box", "stop the box", "start reading", "stop reading",
            },
            seeAlso: new[] { "reading-alarm", "beeper" }),

        new HelpTopic(
            id: "beeper",
            title: "Turn a box's beeper on or off",
            where: "Boxes > the box's row > Beeper",
            body: "On the box's row press Beeper on or Beeper off.",
            keywords: "beeper beep sound noise buzzer quiet mute",
            phrases: new[] { "beeper" },
            seeAlso: new[] { "start-stop" }),

        new HelpTopic(
            id: "timing-point",
            title: "Give a slot its timing point",
            where: "Boxes > the slot's row > the point name",
            body: "Tap the point name on the slot's row, type the point under " +
                  "Timing point for slot, then Set. Give every slot one, or its reads " +
                  "have nowhere to be filed.",
            keywords: "timing point point name finish start split slot name set",
            phrases: new[] { "timing point", "name the point", "which point" },
            seeAlso: new[] { "box-clock", "finish-point" }),

        new HelpTopic(
            id: "box-clock",
            title: "Correct a box's clock",
            where: "Boxes > the box's own row > the point name",
            body: "Where several boxes share a slot, each has its own row: tap the " +
                  "point name on that row and set how far out its clock is. A box " +
                  "alone in its slot is corrected in GarvoTix, under By hand: missed " +
                  "times and clocks.",
            keywords: "clock time wrong box correct fix out behind ahead offset",
            phrases: new[] { "box clock", "clock is wrong", "correct the clock", "time is out" },
            seeAlso: new[] { "timing-point", "hand-times" }),

        new HelpTopic(
            id: "reads",
            title: "See the reads as they arrive",
            where: "Reads",
            body: "The Reads screen shows chips as they go past. Use the bottom " +
                  "left button to get there.",
            keywords: "reads arriving chips going past see live coming in",
            phrases: new[] { "see the reads", "reads arriving", "is it reading" },
            seeAlso: new[] { "screens", "results" }),

        new HelpTopic(
            id: "rewind",
            title: "Get reads back off a box",
            where: "Boxes > the box's row > Rewind",
            body: "Press Rewind on the box and choose how far back: the last 15 " +
                  "minutes, the last hour, the last 3 hours, since midnight, or " +
                  "pick the start and end. Fill the holes and Everything can run a " +
                  "very long time.",
            keywords: "rewind resend send again missing reads recover lost box get back",
            phrases: new[]
            {
                "resend reads", "missing reads", "get reads back", "rewind",
            },
            seeAlso: new[] { "stop-rewind", "hand-times" }),

        new HelpTopic(
            id: "stop-rewind",
            title: "Stop a rewind that is running",
            where: "Boxes > the box's row > Rewind",
            body: "Press Rewind on the box again; Stop the rewind that is running is at " +
                  "the top. Whatever arrived before the stop is kept.",
            keywords: "stop rewind cancel running too long",
            phrases: new[] { "stop the rewind", "cancel the rewind" },
            seeAlso: new[] { "rewind" }),

        new HelpTopic(
            id: "reading-alarm",
            title: "The phone said a box stopped reading",
            where: "Boxes > the box's row",
            body: "The phone says it out loud when a box stops reading. Find that box's " +
                  "row and press Start.",
            keywords: "stopped reading alarm voice says spoke tone warning quiet box",
            phrases: new[] { "stopped reading", "the phone said", "phone is talking" },
            seeAlso: new[] { "start-stop", "rewind" }),

        new HelpTopic(
            id: "screens",
            title: "Move between the screens",
            where: "The button at the bottom left",
            body: "The bottom left button is labelled with the screen it goes to next, " +
                  "not the one you are on. It goes round Boxes, Reads, Result and Log.",
            keywords: "screens screen move switch change page button wrong screen " +
                      "next reads result log boxes",
            phrases: new[]
            {
                "change screen", "wrong screen", "get back to the boxes",
                "pressed reads", "pressed result",
            },
            seeAlso: new[] { "reads", "results" }),

        new HelpTopic(
            id: "choose-race",
            title: "Choose the race",
            where: "Result > Choose race",
            body: "On the Result screen press Choose race. With nothing on the phone " +
                  "yet, press Fetch from server and pick the event; for another " +
                  "event, Fetch another.",
            keywords: "choose pick select race event fetch server download",
            phrases: new[] { "choose race", "choose the race", "pick the race", "fetch from server" },
            seeAlso: new[] { "fetch-event", "finish-point" }),

        new HelpTopic(
            id: "fetch-event",
            title: "Get the event onto the phone",
            where: "Result > Choose race > Fetch from server",
            body: "On the Result screen press Choose race, then Fetch from server and " +
                  "pick the event. It stays on the phone, so fetch before you lose " +
                  "signal.",
            keywords: "get fetch download event entrants field entries onto phone " +
                      "before signal offline",
            phrases: new[]
            {
                "get the event", "fetch the event", "download the event",
                "get the entrants",
            },
            seeAlso: new[] { "choose-race", "chips" }),

        new HelpTopic(
            id: "chips",
            title: "Give entrants their chips",
            where: "The Podium website > your event > Race setup > Entrants",
            body: "Chips are handed out on the Podium website, under the event's " +
                  "Entrants. Choose race, then Fetch from server, brings them to the " +
                  "phone.",
            keywords: "allocate assign give issue hand out chips chip codes tags " +
                      "transponders entrants runners",
            phrases: new[]
            {
                "allocate chips", "chip codes", "give runners chips",
                "chips to entrants",
            },
            seeAlso: new[] { "fetch-event" }),

        new HelpTopic(
            id: "finish-point",
            title: "Choose which point is the finish",
            where: "Result > Choose race",
            body: "The first time you pick a race it asks Which point is the finish, " +
                  "and offers only points that have actually taken reads.",
            keywords: "finish point which line mat choose set race",
            phrases: new[] { "which point is the finish", "set the finish" },
            seeAlso: new[] { "choose-race", "timing-point" }),

        new HelpTopic(
            id: "results",
            title: "See the results",
            where: "Result",
            body: "The Result screen is the race as it stands, worked out afresh " +
                  "each time you open it. Score again works it out on the spot.",
            keywords: "results result see show placings standings who won race",
            phrases: new[]
            {
                "see the results", "who is winning", "show the results",
            },
            seeAlso: new[] { "rescore", "choose-race" }),

        new HelpTopic(
            id: "rescore",
            title: "Results are not up to date",
            where: "Result > Score again",
            body: "On the Result screen press Score again.",
            keywords: "score again rescore update refresh results not updating old stale",
            phrases: new[] { "score again", "not updating", "results are wrong" },
            seeAlso: new[] { "results", "hand-times" }),

        new HelpTopic(
            id: "hand-times",
            title: "Add a time read off a watch",
            where: "Result > Hand times > Add one",
            body: "On the Result screen press Hand times, then Add one. Hand times " +
                  "lists every time typed in for the race.",
            keywords: "hand times watch manual typed missing time add finish afterwards missed",
            phrases: new[]
            {
                "add a time", "missing time", "time off a watch", "hand times",
            },
            seeAlso: new[] { "by-hand", "rewind" }),

        new HelpTopic(
            id: "log",
            title: "See the log",
            where: "Log",
            body: "The Log screen, from the bottom left button, shows what the phone " +
                  "has been doing.",
            keywords: "log messages errors what happened diagnostics",
            phrases: new[] { "see the log" },
            seeAlso: new[] { "send-log", "screens" }),

        new HelpTopic(
            id: "by-hand",
            title: "Hand the phone to a helper to take times",
            where: "By hand, at the bottom",
            body: "Press By hand, choose the race and point and set a PIN, then hand " +
                  "the phone over. They type the number and press TAKE; that moment " +
                  "is the time.",
            keywords: "by hand helper desk take times type numbers pin finish volunteer",
            phrases: new[]
            {
                "by hand", "take times", "hand it to a helper", "desk screen",
            },
            seeAlso: new[] { "wave-start", "forgot-pin" }),

        new HelpTopic(
            id: "wave-start",
            title: "Stamp the gun on the phone",
            where: "By hand > Wave start",
            body: "On the By hand screen press Wave start as the wave goes. It sits " +
                  "well away from the number keys.",
            keywords: "gun wave start stamp time go now race started",
            phrases: new[] { "wave start", "stamp the gun", "start the race" },
            seeAlso: new[] { "by-hand" }),

        new HelpTopic(
            id: "forgot-pin",
            title: "Forgotten the By hand PIN",
            where: "By hand > Finish",
            body: "Hold Finish down for ten seconds and it lets you out without the " +
                  "PIN. Every time already taken is kept.",
            keywords: "forgot forgotten pin locked stuck exit leave unlock",
            phrases: new[]
            {
                "forgot the pin", "forgotten the pin", "locked out", "stuck on by hand",
            },
            seeAlso: new[] { "by-hand" }),

        new HelpTopic(
            id: "server-settings",
            title: "Send reads to the server",
            where: "Settings > Timing server",
            body: "Press Settings. Under Timing server fill in the address, Username " +
                  "and Password, press Test server, tick Send reads to the server, " +
                  "then Save.",
            keywords: "server send reads upload cloud timing username password " +
                      "test settings",
            phrases: new[]
            {
                "send reads to the server", "set the server", "timing server",
            },
            seeAlso: new[] { "waiting-count" }),

        new HelpTopic(
            id: "waiting-count",
            title: "Are my reads sent?",
            where: "The line under the status",
            body: "The line under the status says what sending is doing and how many " +
                  "reads are waiting. Wait for it to reach zero before you pack up.",
            keywords: "sent sending waiting reads count zero pack up server not set kept here",
            phrases: new[]
            {
                "are my reads sent", "reads waiting", "not set",
            },
            seeAlso: new[] { "server-settings" }),

        new HelpTopic(
            id: "hex",
            title: "Show chip codes in hex",
            where: "Settings > General",
            body: "Press Settings and tick Output chip codes in HEX under General. It " +
                  "changes how a code is shown, not the chip.",
            keywords: "hex hexadecimal decimal chip display format",
            phrases: new[] { "in hex", "hexadecimal" },
            seeAlso: System.Array.Empty<string>()),

        new HelpTopic(
            id: "send-log",
            title: "Send the log to Fabrikam",
            where: "Settings > Diagnostics",
            body: "Press Settings, then Send log, or Share DB, under Diagnostics when " +
                  "Fabrikam asks for them.",
            keywords: "send log share db database diagnostics support rfid timing email",
            phrases: new[] { "send log", "share db", "send the log" },
            seeAlso: new[] { "log" }),

        new HelpTopic(
            id: "no-dongle",
            title: "Use a dongle with the phone",
            where: "Nowhere",
            body: "A phone cannot use a dongle. It reaches boxes over its own " +
                  "Bluetooth, or over the network.",
            keywords: "dongle usb plug adapter",
            phrases: new[] { "dongle" },
            seeAlso: new[] { "find-boxes", "add-box" }),

        // The phone's link to a box, shown on the box's row once the phone has
        // reached it over Bluetooth. RSSI is the phone's radio, not the mat's: it
        // says how far out the box is, so a red figure is the chip start or finish
        // becoming unreliable, and it changes well before the box goes quiet.
        new HelpTopic(
            id: "signal",
            title: "How strong the link to a box is",
            where: "Boxes > the box's link line",
            body: "A box reached over Bluetooth shows the phone's own signal to it, " +
                  "coloured green, yellow or red. Red is distance, and it shows " +
                  "before the box goes quiet rather than after: move closer, or put " +
                  "less between the phone and the box. It is the phone's view of " +
                  "the link, not what the mat is reading, and the figures are " +
                  "measured one box at a time so one a few seconds old is normal.",
            keywords: "signal strength rssi dbm weak red yellow green link bluetooth " +
                      "distance range drop",
            phrases: new[]
            {
                "signal strength", "why is the link red", "weak signal",
                "how far can the phone be",
            },
            seeAlso: new[] { "find-boxes", "reading-alarm" }),

        new HelpTopic(
            id: "version",
            title: "Which version this phone is on",
            where: "The title bar",
            body: "The version is on the title bar beside the name. Podium Mobile also " +
                  "checks for itself whether a newer one exists and says so when there " +
                  "is.",
            keywords: "version update upgrade newer latest build which version apk",
            phrases: new[]
            {
                "what version is this", "is there an update", "which build",
            },
            seeAlso: new[] { "send-log" }),
    };
}
