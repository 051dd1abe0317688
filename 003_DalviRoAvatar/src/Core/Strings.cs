/*
 * Holds the plug-in's user-facing English text as compile-time constants in one static class:
 * ribbon labels and tooltips, window titles, dialog bodies, in-window hints, error prefixes,
 * file-dialog filters, spreadsheet labels and report headings. No code runs here. Callers read the
 * constants directly. Many entries are only fragments that the caller completes. Some take a value
 * after a prefix or before a suffix. Two contain numbered placeholders for string.Format. The
 * section comments group the text by feature, so a change to one window's wording normally stays
 * inside its block.
 */
namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Every member is a const string, so its value is copied into the code that reads it when that
    /// code is compiled. Editing a value takes effect only after that code is rebuilt, and no value
    /// can be swapped at runtime, for example to switch language. The class is static, so it has no
    /// instances and no state, and internal, so it is not part of the assembly's public surface.
    /// </summary>
    internal static class Strings
    {
        // ---- Ribbon ----
        public const string RibbonTab = "Syvonor";
        public const string RibbonPanel = "Avatar";
        /// <summary>
        /// Each ribbon button has its own group of texts: a label, a one-line tooltip and a longer
        /// description. In the long texts, a \n\n pair leaves a blank line between paragraphs and a
        /// single \n starts a new line, as in the two-line character list below.
        /// </summary>
        public const string SettingsButton = "Settings";
        public const string SettingsTooltip = "Character, sky and snapshots";
        /// <summary>
        /// This description promises two timings. The character change waits for the next Walk 3D
        /// start, while sky and time apply at once. SettingsAppliesNextSession repeats the first
        /// rule, so both texts need editing if that behaviour changes.
        /// </summary>
        public const string SettingsLongDescription = "Pick the character you walk as.\n\nLeo  - taller build, swept blond hair, dark tee and shoulder strap\nClaire - lighter build, ponytail, red zip jacket\n\nAlso: the sky and the time of day, which move the sun and the light, and where snapshots are saved.\n\nThe character applies the next time you open Walk 3D; sky and time apply straight away, even with the window open.";

        /// <summary>
        /// The \n splits the label over two lines, with "Walk" stacked above "3D". Room Finder and
        /// Escape Sim use the same two-line pattern for their buttons further down.
        /// </summary>
        public const string Walk3DButton = "Walk\n3D";
        public const string Walk3DTooltip = "Third-person walkthrough in a dedicated real-time 3D window";
        /// <summary>
        /// Spaces pad each key name to a common width so the descriptions line up in a fixed-width
        /// font. A longer key name means re-padding every row. The in-window HelpText further down
        /// is a separate list with more keys (G, 1 2 3, Q E), so a key change has to be made in
        /// both texts.
        /// </summary>
        public const string Walk3DLongDescription = "Opens a separate 3D window with a stable perspective (fixed vertical FOV) and\nreal-time navigation. Neither the document nor the current view is modified.\n\nW A S D  move; A and D steer, and the camera follows the turn\nShift    run\nMouse    look around\nWheel    camera distance\nClick    element information\nSpace    open / close the door in front of you\nH        hide / show the avatar\nX        X-Ray on / off\nM        mini-map: zoom, then off\nN        mini-map with north up\nF8       save a snapshot of the scene\nR        recentre the camera\nTab      release the cursor\nEsc      exit Walk 3D";

        public const string MarkupsButton = "Markups";
        public const string MarkupsTooltip = "The markups saved in this model";
        /// <summary>
        /// The option names are padded to the same column before the dash. For example, "Show in
        /// the model" (17 characters) is followed by 2 spaces, and "Delete" (6 characters) by 13,
        /// so each name takes 19 characters.
        /// </summary>
        public const string MarkupsLongDescription = "Lists every markup created in Walk 3D and saved in this model.\n\nShow in the model  - opens a 3D view on the exact viewpoint the markup was made from\nExport to Excel    - type, priority, status, title, comment and the element it points to\nExport to BCF      - the ticked markups as issues for BIMcollab, Navisworks or Revit\nImport from BCF    - issues coming back from the coordinator, matched and updated\nDelete             - removes the markup from the model\n\nMarkups travel with the file: a copy sent to a colleague carries them along.";

        public const string XRayButton = "X-Ray";
        public const string XRayTooltip = "See through walls, floors, ceilings, doors and windows";
        public const string XRayLongDescription = "Draws the categories you pick as see-through, so you can look at what is behind them without hiding anything.\n\nThe reason it exists: services run above the ceiling, and in a walkthrough the ceiling hides them exactly as it does on site. Put Ceilings in X-Ray and the ducts above become visible, while the ceiling itself stays where it is.\n\nApplies in Walk 3D. Press X there to turn it on and off.";

        public const string HelpButton = "Help";
        public const string HelpTooltip = "About Syvonor: version, licence status and support contacts";
        public const string HelpLongDescription = "Lists every Syvonor plug-in loaded in this Revit session, each with its own licence: whether it is active, when it expires, and how many devices it is activated on.\n\nThis is also where a licence key is entered, and it stays reachable when no licence is active - which is exactly when it is needed.";
        /// <summary>
        /// The configuration file name is typed into the text rather than taken from a shared
        /// constant. Renaming that file means editing this message by hand. The message is worded
        /// so that a missing file is not mistaken for an expired licence.
        /// </summary>
        public const string LicenseConfigMissing = "The licensing configuration file is missing or unreadable.\n\nThis is an installation problem, not an expired licence: the file raldalia-license-config.json should sit next to the plug-in DLL. Please reinstall Avatar or contact support@contact.example.";
        public const string LicenseCheckFailed = "The licence could not be checked.";

        public const string RoomFinderButton = "Room\nFinder";
        public const string RoomFinderTooltip = "Pick a room and walk straight into it";
        /// <summary>
        /// The placement rule described here, the most open point rather than the room tag, is text
        /// only. It must be kept in step by hand with whatever placement Room Finder actually
        /// performs.
        /// </summary>
        public const string RoomFinderLongDescription = "Lists every placed room in the model. Pick one, press Find room, and Walk 3D opens with the avatar standing inside it.\n\nThe reason it exists: starting a walkthrough means finding the right spot in a 3D view first, and in a large model that is the slow part. A room number is something you already have - from a schedule, a drawing, an email - and it is enough to get there.\n\nThe avatar is placed at the most open point of the room, not at the room tag: in an L-shaped room the tag often sits outside the walls.";

        public const string EscapeButton = "Escape\nSim";
        public const string EscapeTooltip = "Run an escape route and record what the body passes through";
        /// <summary>
        /// The phrases "recorded clash" and "elements crossed" set the vocabulary that the HUD,
        /// report and column texts in the Escape Simulation block repeat. A wording change here
        /// should be carried through those blocks too.
        /// </summary>
        public const string EscapeLongDescription = "Draw an escape route in a plan view, then have the avatar RUN it while the plug-in records every element it passes through.\n\nObstacles do NOT stop the avatar: this measures the route, it does not walk it. A wall on the way out becomes a recorded clash, not a dead end.\n\nYou get travel time, route distance, average speed, the list of elements crossed with their Element ID, and a history of every run, kept inside the model.";

        // ---- Generic ----
        public const string AppTitle = "Syvonor Avatar";
        /// <summary>
        /// Each window title spells out the app name as literal text instead of joining it to
        /// AppTitle. Renaming the app means editing each title: Settings, Walk 3D, Markups, Room
        /// Finder, X-Ray, Escape and the test windows.
        /// </summary>
        public const string SettingsTitle = "Settings - Syvonor Avatar";
        public const string SettingsHeading = "Choose your character";
        public const string SettingsSubheading = "This is the character you will control in Walk 3D.";
        public const string SettingsHint = "Click a character to select it. The choice is remembered between sessions.";
        public const string SettingsAppliesNextSession = "Walk 3D is open: the new character will appear the next time you start it.";
        public const string SettingsDone = "Done";
        /// <summary>
        /// This prefix ends with ": ". The caller appends the failure text directly, so prefix +
        /// "file not found" reads "Could not open Settings: file not found". StartupErrorPrefix,
        /// MarkupsErrorPrefix, RoomFinderErrorPrefix, XRayErrorPrefix and EscapeErrorPrefix have
        /// the same shape.
        /// </summary>
        public const string SettingsErrorPrefix = "Could not open Settings: ";
        public const string Walk3DTitle = "Walk 3D - Syvonor Avatar";
        public const string NoActiveDocument = "No active document.";
        public const string NotInFamilyEditor = "Not available in the family editor.";
        /// <summary>
        /// The three literals are joined with +. Every part is a constant, so the compiler folds
        /// them into a single string and the result is still a const. The \n\n at the end of the
        /// first two parts separates the three paragraphs.
        /// </summary>
        public const string Open3DViewFirst =
    "Open a 3D view or a floor plan before starting Walk 3D.\n\n" +
    "From a 3D view the avatar starts where you click a face; from a floor plan you click a floor and the avatar is placed at that point, at the slab elevation.\n\n" +
    "Neither the document nor the current view is modified.";
        public const string ViewIsLocked =
    "The current 3D view is locked. Unlock it so the camera can be moved.";
        public const string StartupErrorPrefix = "Could not start Walk 3D: ";
        /// <summary>
        /// The leading \n lets this be appended straight after an error message and start on its
        /// own line. The doubled backslash is the C# escape for the single backslash shown in the
        /// path.
        /// </summary>
        public const string SeeLogFile = "\nDetails in Desktop\\Syvonor_Avatar_log.txt";

        // ---- Loading options ----
        public const string LoadOptionsInstruction = "How much of the model should be loaded?";
        /// <summary>
        /// This explains the trade-off behind the three choices below. The radius counts from where
        /// the avatar is placed, so the start point matters as much as the size chosen.
        /// </summary>
        public const string LoadOptionsContent =
    "Geometry is extracted once when the window opens. A wider radius means a longer wait and a lower frame rate.\n\n" +
    "The radius starts from the point where you place the avatar.";
        public const string LoadOptionsFooter = "Controls: W A S D, Shift to run, mouse to look, click for element info, Esc to exit.";
        /// <summary>
        /// The 30 m and 60 m figures are plain text. Nothing in this class ties them to the radius
        /// actually used, so any change to the loading radius has to be mirrored in these labels.
        /// Each choice is a label followed by its Hint string.
        /// </summary>
        public const string LoadFast = "Fast - 30 m radius";
        public const string LoadFastHint = "A couple of seconds. Ideal for a room or a single floor.";
        public const string LoadRecommended = "Recommended - 60 m radius";
        public const string LoadRecommendedHint = "Covers a normally sized building.";
        public const string LoadWholeModel = "Whole model";
        public const string LoadWholeModelHint = "Can take a while and use a lot of memory on large models. Small elements are dropped automatically to keep navigation fluid.";
        public const string Cancel = "Cancel";

        // ---- Progress ----
        public const string PickStartPoint = "Click the floor where the avatar should start (Esc = use the camera position)";
        /// <summary>
        /// The two pick prompts treat Esc differently. In PickStartPoint, Esc falls back to the
        /// camera position. In this prompt, Esc cancels. Each text must match what its pick does on
        /// Esc.
        /// </summary>
        public const string SelectFloorPrompt = "Click a floor, slab or topography: the avatar starts at that point (Esc = cancel)";
        public const string BuildingScene = "Loading 3D model...";
        public const string LoadingTitle = "Loading 3D model";
        public const string LoadingHint = "Extracting geometry from the model. This happens once.";
        /// <summary>
        /// These are the stage labels for the loading progress, listed in this order: model, links,
        /// geometry, collisions, character, view, plan, and then Ready.
        /// </summary>
        public const string LoadingReadingModel = "Reading the model";
        /// <summary>
        /// This starts with a space and carries no number. The caller puts a count in front, so
        /// 1250 + " elements" gives "1250 elements".
        /// </summary>
        public const string LoadingElements = " elements";
        public const string LoadingLinks = "Reading linked models";
        public const string LoadingGeometry = "Preparing geometry";
        public const string LoadingCollision = "Building collisions";
        public const string LoadingCharacter = "Preparing the character";
        public const string LoadingView = "Preparing the view";
        public const string LoadingPlan = "Reading the floor plan";
        public const string LoadingReady = "Ready";
        public const string NoGeometryTitle = "Walk 3D";
        /// <summary>
        /// This is built from three literals joined with +, like Open3DViewFirst. Its first cause,
        /// a radius too small, refers back to the Fast and Recommended choices above.
        /// </summary>
        public const string NoGeometryMessage =
    "No geometry was extracted.\n\n" +
    "Possible causes: the chosen radius is too small, the view hides the elements, or a section box is active.\n\n" +
    "Try a wider radius or turn the section box off.";

        // ---- Walk 3D interface ----
        public const string HelpText =
    "W A S D   move  (A D steer)\n" +
    "SHIFT     run\n" +
    "MOUSE     look around\n" +
    "WHEEL     camera distance\n" +
    "CLICK     element info\n" +
    "SPACE     open / close door\n" +
    "G         ghost mode\n" +
    "H         hide / show avatar\n" +
    "X         X-Ray on / off\n" +
    "M         mini-map  (zoom / off)\n" +
    "N         mini-map north up\n" +
    "F8        snapshot\n" +
    "1 2 3     navigate / measure / markup\n" +
    "Q E       fly down / up  (ghost)\n" +
    "R         recentre camera\n" +
    "TAB       release cursor\n" +
    "ESC       exit Walk 3D";
        /// <summary>
        /// Several labels name their shortcut in brackets as plain text: this one, the ghost,
        /// avatar and X-Ray toggles, and Snapshot. Rebinding a key means editing each of these
        /// labels as well as the key list in HelpText just above.
        /// </summary>
        public const string ExitButton = "Exit Walk 3D  (Esc)";

        public const string ElementPanelTitle = "ELEMENT INFORMATION";
        public const string SelectInRevit = "Select in Revit";
        public const string ReadingData = "Reading data...";
        public const string NothingUnderCrosshair = "Nothing under the crosshair.";
        public const string ElementNotResolved = "Element could not be resolved in the document.";

        /// <summary>
        /// The three leading spaces let this be appended after another status text with a visible
        /// gap.
        /// </summary>
        public const string CursorFreeHint = "   [cursor released - press Tab to resume]";
        public const string DoorOpenHint = "SPACE  open door";
        public const string DoorCloseHint = "SPACE  close door";

        public const string ReviewTitle = "3D REVIEW";

        /// <summary>
        /// Navigate, Measurement and Markup are the three review modes that HelpText lists under
        /// keys 1 2 3, in the same order.
        /// </summary>
        public const string ReviewNavigate = "Navigate";
        public const string ReviewMeasure = "Measurement";
        public const string ReviewMarkup = "Markup";
        public const string ReviewMeasureType = "MEASUREMENT TYPE";

        public const string ReviewImport = "Import";
        public const string ReviewExport = "Export";
        public const string ReviewGoTo = "Go to";
        public const string ReviewEdit = "Edit";
        public const string ReviewDelete = "Delete";
        public const string ReviewEmpty = "No markups yet. Switch to Markup mode and click anywhere in the model.";

        public const string MeasurePointToPoint = "Point to Point";
        public const string MeasureHorizontal = "Horizontal";
        public const string MeasureVertical = "Vertical";
        public const string MeasureXyz = "X / Y / Z";
        public const string MeasureElement = "Element Distance";
        /// <summary>
        /// Clear Measurements is the only entry in this list that is an action rather than a
        /// measurement type.
        /// </summary>
        public const string MeasureClear = "Clear Measurements";

        /// <summary>
        /// Each toggle has an ON and an OFF text that differ only in the state word. The three
        /// spaces before the bracketed key stay the same in both. ON/OFF and VISIBLE/HIDDEN differ
        /// by one character, so the key hint moves by at most one position when the state changes.
        /// </summary>
        public const string GhostOn = "GHOST MODE: ON   (G)";
        public const string GhostOff = "GHOST MODE: OFF   (G)";
        public const string GhostBanner = "GHOST MODE";
        public const string GhostSettled = "Ghost mode off - moved to the nearest floor.";

        public const string AvatarShown = "AVATAR: VISIBLE   (H)";
        public const string AvatarHidden = "AVATAR: HIDDEN   (H)";

        public const string SnapshotButton = "Snapshot  (F8)";
        /// <summary>
        /// The two trailing spaces separate the label from the saved file path the caller appends.
        /// </summary>
        public const string SnapshotSaved = "Snapshot saved:  ";
        public const string SnapshotFailed = "Could not save the snapshot - see the log file.";

        public const string ExitConfirmTitle = "Exit Walk 3D";
        public const string ExitConfirmHeading = "Leave Walk 3D?";
        /// <summary>
        /// The heading, this body and the Exit/Stay button texts make up one confirmation dialog.
        /// The body tells the user that measurements and markups must be exported before leaving if
        /// they are to be kept.
        /// </summary>
        public const string ExitConfirmBody = "The geometry is extracted again the next time you open the window, which takes as long as it did this time.\n\nMeasurements and markups stay in memory only: export them first if you want to keep them.";

        public const string ExitConfirmLeave = "Exit";
        public const string ExitConfirmStay = "Stay";

        public const string MarkupNewTitle = "New Markup";
        public const string MarkupEditTitle = "Edit Markup";
        public const string MarkupNewHeading = "New markup";
        public const string MarkupEditHeading = "Edit markup";
        public const string MarkupType = "Type";
        public const string MarkupPriority = "Priority";
        public const string MarkupStatus = "Status";
        public const string MarkupTitleField = "Title";
        public const string MarkupCommentField = "Comment";
        public const string MarkupSave = "Save";
        public const string MarkupNoElement = "free point in space";
        public const string ElementMissing = "[element not found]";

        /// <summary>
        /// Each two-click measurement has a first and a second prompt. Only the second prompt
        /// mentions ESC as a way to cancel.
        /// </summary>
        public const string MeasureHintFirst = "Click the first point";
        public const string MeasureHintSecond = "Click the second point   -   ESC cancels";
        public const string MeasureHintElementA = "Click the first element";
        public const string MeasureHintElementB = "Click the second element   -   ESC cancels";

        public const string MarkupHint = "Click a point or an element to place a markup";

        public const string ExportDialogTitle = "Export review";
        public const string ImportDialogTitle = "Import review";
        /// <summary>
        /// A file-dialog filter is written as description|pattern pairs separated by pipes. The
        /// pipes must come in matching pairs, because the .NET file dialogs throw ArgumentException
        /// when the Filter string is malformed. Here that gives two entries: review JSON files and
        /// all files.
        /// </summary>
        public const string ReviewFileFilter = "Review JSON (*.json)|*.json|All files (*.*)|*.*";
        public const string ImportFailed = "Could not import the review file:";
        public const string ImportDoneTitle = "Review imported";
        public const string ExportDoneTitle = "Review exported";
        public const string NothingToExport = "There is nothing to export yet.";

        public const string MarkupsTitle = "Markups - Syvonor Avatar";
        public const string MarkupsHeading = "Markups in this model";
        public const string MarkupsSubheading = "Created in Walk 3D and saved inside the Revit file, so they travel with it.";

        public const string MarkupsShowInModel = "Show in the model";
        public const string MarkupsExportExcel = "Export to Excel";
        public const string MarkupsRefresh = "Refresh";
        public const string MarkupsDeleteButton = "Delete";
        public const string MarkupsClose = "Close";

        public const string MarkupsEmpty = "No markups in this model yet.\n\nOpen Walk 3D, switch to Markup mode and click a point or an element: what you write there appears in this list.";
        /// <summary>
        /// The caller puts the count in front, so 42 + " markups" gives "42 markups".
        /// </summary>
        public const string MarkupsCountSuffix = " markups";
        public const string MarkupsSelectHint = "Select a row, then Show in the model.";

        public const string MarkupsColId = "ID";
        public const string MarkupsColType = "Type";
        public const string MarkupsColPriority = "Priority";
        public const string MarkupsColStatus = "Status";
        public const string MarkupsColTitle = "Title";
        public const string MarkupsColComment = "Comment";
        public const string MarkupsColElement = "Element";
        public const string MarkupsColCreated = "Created";

        public const string MarkupsNoSelection = "Select a markup first.";
        public const string MarkupsNoCamera = "This markup has no viewpoint saved, so there is nothing to show.";
        public const string MarkupsNoViewType = "This model has no 3D view type, so a view cannot be created.";
        public const string MarkupsShowFailedTitle = "Show in the model";
        /// <summary>
        /// This prefix and the other failure prefixes that end in \n\n (MarkupsExportFailedPrefix,
        /// MarkupsBcfFailedPrefix, MarkupsBcfImportFailedPrefix) leave a blank line, so the detail
        /// the caller appends forms its own paragraph.
        /// </summary>
        public const string MarkupsShowFailedPrefix = "Could not open the viewpoint.\n\n";
        /// <summary>
        /// The sentence stops on "of ", and the caller completes it with the markup it opened. The
        /// view name inside is wrapped in \" escapes, so the quotes appear in the message.
        /// </summary>
        public const string MarkupsShowDone = "The 3D view \"RaldaLia Avatar - Markup\" now shows the viewpoint of ";

        public const string MarkupsDeleteTitle = "Delete markup";
        public const string MarkupsDeleteBody = "The markup is removed from the model. This cannot be undone from here.";
        public const string MarkupsDeleteConfirm = "Delete";
        public const string MarkupsDeleteCancel = "Keep it";

        public const string MarkupsExportTitle = "Export markups to Excel";
        /// <summary>
        /// This follows the same description|pattern pairing as ReviewFileFilter, restricted to
        /// .xlsx files plus an all-files entry.
        /// </summary>
        public const string MarkupsExcelFilter = "Excel workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*";
        public const string MarkupsExportDoneTitle = "Markups exported";
        public const string MarkupsExportFailedTitle = "Export failed";
        public const string MarkupsExportFailedPrefix = "Could not write the file.\n\nIf it is open in Excel, close it and try again.\n\n";
        public const string MarkupsNothingToExport = "There are no markups to export.";
        public const string MarkupsErrorPrefix = "Could not open Markups: ";

        public const string MarkupsExportBcf = "Export to BCF";

        public const string MarkupsColPick = "";
        public const string MarkupsPickAll = "Select all";
        public const string MarkupsPickNone = "Select none";
        /// <summary>
        /// The caller prepends the number of ticked rows, so 3 + " selected" gives "3 selected".
        /// </summary>
        public const string MarkupsPickedSuffix = " selected";
        public const string MarkupsBcfNothingPicked = "Tick the markups you want to export, then press Export to BCF.";

        public const string MarkupsBcfCoordinatesTitle = "Export to BCF - coordinates";
        public const string MarkupsBcfCoordinatesInstruction = "Which coordinates should the viewpoints use?";
        /// <summary>
        /// The body stresses that a wrong choice fails silently: the file still looks valid while
        /// every viewpoint is misplaced. The three options that follow each come as a label with
        /// its Hint.
        /// </summary>
        public const string MarkupsBcfCoordinatesBody = "Use the same system the recipient's model was exported with. Getting this wrong puts every viewpoint in the wrong place, in a file that still looks valid.";
        public const string MarkupsBcfShared = "Shared coordinates";
        public const string MarkupsBcfSharedHint = "The system federated models are aligned on. The usual choice for Navisworks and BIMcollab.";
        public const string MarkupsBcfBasePoint = "Project base point";
        public const string MarkupsBcfBasePointHint = "Coordinates measured from the project base point.";
        public const string MarkupsBcfInternal = "Internal (project origin)";
        public const string MarkupsBcfInternalHint = "Revit's own origin. Choose this only if the IFC was exported that way.";

        public const string MarkupsBcfExportTitle = "Export markups to BCF";
        /// <summary>
        /// BCF issues are packaged as .bcfzip archives. The first pair restricts the dialog to that
        /// extension, and the second allows any file.
        /// </summary>
        public const string MarkupsBcfFilter = "BCF file (*.bcfzip)|*.bcfzip|All files (*.*)|*.*";
        public const string MarkupsBcfWorking = "Writing the BCF file and capturing the views...";
        public const string MarkupsBcfDoneTitle = "Markups exported to BCF";
        public const string MarkupsBcfDoneBody = "Open it in BIMcollab, or in Revit and Navisworks with the free BIMcollab BCF Manager.";
        public const string MarkupsBcfFailedTitle = "BCF export failed";
        public const string MarkupsBcfFailedPrefix = "Could not write the file.\n\nIf it is open in another program, close it and try again.\n\n";

        public const string MarkupsImportBcf = "Import from BCF";
        public const string MarkupsBcfImportTitle = "Import markups from BCF";
        public const string MarkupsBcfImportWorking = "Reading the file and matching elements...";
        public const string MarkupsBcfImportDoneTitle = "BCF imported";
        public const string MarkupsBcfImportFailedTitle = "BCF import failed";
        public const string MarkupsBcfImportFailedPrefix = "Could not read the file.\n\n";
        public const string MarkupsBcfImportNothing = "The file contains no issues that could be read.";
        /// <summary>
        /// These are fragments of the import summary. A count goes in front of each Suffix, for
        /// example 4 + " new" and 2 + " updated". The list the caller builds follows
        /// UnresolvedPrefix, and UnresolvedHint explains why those issues lost their linked
        /// element.
        /// </summary>
        public const string MarkupsBcfAddedSuffix = " new";
        public const string MarkupsBcfUpdatedSuffix = " updated";
        public const string MarkupsBcfWithElementSuffix = " linked to an element";
        public const string MarkupsBcfUnresolvedPrefix = "Elements not found in this model: ";
        public const string MarkupsBcfUnresolvedHint = "Those issues were imported with their viewpoint, but without a linked element. This happens when the file was made against a different model, or against a linked model that is not loaded.";
        public const string MarkupsBcfWrongDocument = "The active document is not the model these markups belong to. Open that model and import again.";
        /// <summary>
        /// The import dialog reuses the coordinate labels and hints from the export block and swaps
        /// in only this body, which asks for the system the file was created with.
        /// </summary>
        public const string MarkupsBcfImportCoordinatesBody = "Use the same system the file was created with - normally the one the IFC or NWD was exported with. Getting this wrong puts every viewpoint in the wrong place.";

        public const string RoomFinderTitle = "Room Finder - Syvonor Avatar";
        public const string RoomFinderHeading = "ROOM FINDER";
        public const string RoomFinderSubheading = "Pick a room and Walk 3D opens with the avatar inside it. The model around the room is loaded too, so you can walk out of the door.";
        public const string RoomFinderSearch = "Filter by number, name or level";
        public const string RoomFinderRoom = "Room";
        public const string RoomFinderFind = "Find room";
        public const string RoomFinderCancel = "Cancel";
        public const string RoomFinderHint = "Enter to go, Esc to close.";
        public const string RoomFinderLevel = "Level";
        public const string RoomFinderArea = "Area";
        public const string RoomFinderUnnamed = "Unnamed room";
        /// <summary>
        /// This is a composite format string for string.Format. string.Format(RoomFinderCount, 42)
        /// gives "42 rooms in this model.", and a missing argument makes string.Format throw
        /// FormatException.
        /// </summary>
        public const string RoomFinderCount = "{0} rooms in this model.";
        /// <summary>
        /// This takes two arguments in order: matches, then total.
        /// string.Format(RoomFinderCountFiltered, 5, 42) gives "5 of 42 rooms match the filter.".
        /// Any literal brace added to this text must be doubled, or formatting will throw.
        /// </summary>
        public const string RoomFinderCountFiltered = "{0} of {1} rooms match the filter.";
        public const string RoomFinderNoRooms = "This model has no placed rooms.\n\nRooms that are not placed, or not enclosed by boundaries, have no area and no point to stand in, so they are left out of the list.";
        public const string RoomFinderNoPoint = "No point inside the chosen room.";
        public const string RoomFinderErrorPrefix = "Could not open Room Finder: ";

        public const string MiniMapOn = "Mini-map";
        public const string MiniMapOff = "Mini-map off";
        public const string MiniMapWholeFloor = "whole floor";
        public const string MiniMapUnavailable = "No mini-map: this model has no walls and no placed rooms.";

        public const string XRayTitle = "X-Ray - Syvonor Avatar";
        public const string XRayHeading = "See through";
        public const string XRaySubheading = "The categories ticked here are drawn see-through in Walk 3D.";
        /// <summary>
        /// As with the other toggles, the state word is the only difference between ON and OFF. The
        /// bracket names the key to press inside Walk 3D, not in this window.
        /// </summary>
        public const string XRayOn = "X-RAY: ON   (X in Walk 3D)";
        public const string XRayOff = "X-RAY: OFF   (X in Walk 3D)";
        public const string XRayAll = "All";
        public const string XRayNone = "None";
        public const string XRayDone = "Done";
        public const string XRayNothingPicked = "Nothing is ticked, so X-Ray has nothing to make see-through.";
        public const string XRayHint = "Takes effect straight away, even with Walk 3D open. Outside Walk 3D nothing changes: the Revit view and the model are never touched.";
        /// <summary>
        /// This note sets the expectation for the two render paths: lines on the accelerated
        /// renderer and transparent surfaces on the WPF 3D one.
        /// </summary>
        public const string XRayBackendNote = "Wireframe on the accelerated renderer; on the compatibility renderer the same surfaces turn to glass, because WPF 3D cannot draw lines in 3D.";
        public const string XRayErrorPrefix = "Could not open X-Ray: ";

        /// <summary>
        /// There are five categories, each a name plus a Hint. The hints state what else falls
        /// under a category, such as mullions under Walls and curtain wall panels under Windows.
        /// </summary>
        public const string XRayWalls = "Walls";
        public const string XRayWallsHint = "Walls and curtain wall mullions.";
        public const string XRayFloors = "Floors";
        public const string XRayFloorsHint = "Floor slabs - look at the storey below.";
        public const string XRayCeilings = "Ceilings";
        public const string XRayCeilingsHint = "The usual one: the services above the ceiling.";
        public const string XRayDoors = "Doors";
        public const string XRayDoorsHint = "Door leaves, open or closed.";
        public const string XRayWindows = "Windows";
        public const string XRayWindowsHint = "Windows and curtain wall panels.";

        // ---- Escape Simulation ----
        public const string EscapeTitle = "Escape Simulation - Syvonor Avatar";
        public const string EscapeHeading = "Escape Simulation";
        public const string EscapeSubheading = "Pick a route, run it, and see what the body goes through on the way out. Obstacles are recorded, never blocking.";
        public const string EscapeRouteSection = "ESCAPE ROUTE";
        public const string EscapeRunSection = "SIMULATION";
        public const string EscapeHistorySection = "SIMULATION HISTORY";

        public const string EscapeFieldLevel = "Level";
        public const string EscapeFieldStart = "Start";
        public const string EscapeFieldExit = "Exit";
        public const string EscapeFieldDistance = "Distance";
        public const string EscapeFieldPoints = "Points";

        public const string EscapeStart = "START SIMULATION";
        public const string EscapeRunHint = "Opens the 3D environment, drops the avatar at the start of the route and runs it to the exit. Esc cancels. Nothing in the model is modified.";

        public const string EscapeNewFromLines = "New route from selected lines";
        /// <summary>
        /// The hint promises that pick order does not matter because the lines are chained into one
        /// path. Any change to how routes are assembled from lines must keep this sentence true or
        /// edit it.
        /// </summary>
        public const string EscapeNewFromLinesHint = "Draw the route with Revit model or detail lines in a plan view, select them, then press this. The lines are chained into one path, so the order you picked them in does not matter.";
        public const string EscapeNewByPoints = "New route by picking points";
        public const string EscapeNewByPointsHint = "Click the corners of the route one after the other in a plan view. Esc ends the path.";
        public const string EscapeNewAuto = "New route from A to B (find the way)";
        /// <summary>
        /// The three New route entries describe the three ways a route can start: selected lines,
        /// picked points, or a start room and a destination room that are solved into a route when
        /// the run begins.
        /// </summary>
        public const string EscapeNewAutoHint = "Pick a start room and a destination room. The avatar works out the way there itself - through doors and up or down stairs - and walks it for real, without passing through walls.";

        public const string EscapeAutoTitle = "Escape route from A to B - Syvonor Avatar";
        public const string EscapeAutoHeading = "FROM A TO B";
        public const string EscapeAutoSubheading = "Choose where the escape starts and where it should end. The route is not drawn: it is worked out on the model when the simulation runs, so it is always up to date with the building.";
        public const string EscapeAutoFrom = "Start room";
        public const string EscapeAutoTo = "Destination room";
        public const string EscapeAutoFilter = "Filter by number, name or level";
        public const string EscapeAutoCreate = "Create route";
        /// <summary>
        /// A count goes in front, so 42 + " rooms in this model." gives the full sentence. Room
        /// Finder builds the same sentence through a {0} placeholder instead, so the two are filled
        /// in different ways.
        /// </summary>
        public const string EscapeAutoRoomCount = " rooms in this model.";
        public const string EscapeAutoPickBoth = "Choose both a start room and a destination room.";
        public const string EscapeAutoSameRoom = "The start and the destination are the same room.";
        public const string EscapeAutoNoRooms = "This model has no placed rooms, so there is nothing to pick. Draw the route instead.";
        public const string EscapeAutoDirect = "Direct distance";
        public const string EscapeAutoComputed = "Route worked out when the simulation runs";
        public const string EscapeAutoNoStart = "The starting point is not standing on a floor. Check that the start room is inside the model.";
        /// <summary>
        /// This message and EscapeAutoNoStart, EscapeAutoNoGoal, EscapeAutoBlockedTooComplex and
        /// EscapeAutoTooShort each describe one separate way the A-to-B search can end without a
        /// route.
        /// </summary>
        public const string EscapeAutoNoRoute = "No walkable way was found from A to B. There may be no stair or door connecting them, or the part of the model that connects them was not loaded.";
        /// <summary>
        /// The hint names the log line starting with "SceneBuilder" in quotes. If that log text
        /// changes, this message stops pointing at anything a user can find.
        /// </summary>
        public const string EscapeAutoTooComplex = "The search ran out of time before reaching B.\n\nOn a large model this usually means the part of the building between A and B was never loaded: the scene stops at a size ceiling, so a long route can run past the edge of the geometry that exists.\n\nPick a start and a destination closer together, or run the simulation on a smaller part of the model. The log line that starts with \"SceneBuilder\" says whether the scene was cut short.";

        public const string VideoTitle = "Export the run as a video";
        public const string VideoHint = "While the run plays, only the movement is noted down - which costs nothing, so the run is exactly as fast as without it. The film is drawn afterwards, frame by frame with no time pressure, so it is always a true 25 frames a second. Saved as a .avi.";
        public const string VideoSizeTitle = "Video resolution";
        /// <summary>
        /// The work grows with the square of the side. At a 1600 x 900 window, Screen is 1,440,000
        /// pixels. Half gives 800 x 450 = 360,000 pixels, a quarter. Sharp gives 3200 x 1800 =
        /// 5,760,000 pixels, four times Screen.
        /// </summary>
        public const string VideoSizeHint = "Sharper means more pixels per frame, and the cost grows with the square: doubling the side is four times the work. It never costs smoothness - the film is drawn after the run - only the wait at the end, and the size of the file.";
        public const string VideoSizeHalf = "Fast - half the window";
        public const string VideoSizeHalfHint = "Quarter of the pixels. Quickest to build and smallest file.";
        public const string VideoSizeScreen = "Screen - as the window is";
        public const string VideoSizeScreenHint = "What you are looking at, pixel for pixel. The sensible default.";
        public const string VideoSizeSharp = "Sharp - twice the window";
        public const string VideoSizeSharpHint = "Four times the pixels of Screen, and a film crisper than the screen it came from. Longest to build, largest file.";
        public const string VideoChooseFolder = "Choose folder";
        public const string VideoOpenFolder = "Open";
        public const string VideoChooseFolderTitle = "Pick the folder for exported videos";
        public const string VideoFolderPlaceholder = "Save videos here";
        public const string VideoBuilding = "Building the video   ";
        /// <summary>
        /// The trailing spaces in these progress fragments leave room for the value the caller
        /// appends. VideoBuildingToast expects an estimate after "about ", and VideoRemaining
        /// expects a value after "left ".
        /// </summary>
        public const string VideoBuildingToast = "Building the video - about ";
        public const string VideoRemaining = "left ";
        public const string VideoRecording = "Recording   ";
        public const string VideoCancelHint = "[Esc or closing the window stops it]";
        public const string VideoSaved = "Video saved: ";
        public const string VideoExportTitle = "EXPORTING VIDEO";
        /// <summary>
        /// This warning and VideoExportStopped both say that stopping early keeps a partial file
        /// rather than discarding it.
        /// </summary>
        public const string VideoExportWait = "Keep this window open until the bar is full - closing it now keeps only the part already written.";
        /// <summary>
        /// These three pieces form one line with the caller's values between them, for example
        /// "frame " + a number, then "about " + an estimate + " left".
        /// </summary>
        public const string VideoExportFrames = "frame ";
        public const string VideoExportLeft = "about ";
        public const string VideoExportLeftSuffix = " left";
        public const string VideoExportCancel = "Stop and keep what is written";
        public const string VideoExportDone = "Video exported";
        public const string VideoExportStopped = "Export stopped - partial video kept";
        public const string VideoNoFrame = "The renderer did not return a frame: video not recorded.";
        public const string VideoFailed = "The video could not be written. See the log.";

        public const string EscapePaceTitle = "Pace";
        public const string EscapePaceHint = "The route is the same either way. Only the speed changes, so two runs on the same route can be compared.";
        public const string EscapePaceRun = "Run";
        /// <summary>
        /// The 3.70 m/s and 1.45 m/s figures are text only. Nothing here ties them to the speed the
        /// run actually uses, so a change of pace must be copied into these hints by hand.
        /// </summary>
        public const string EscapePaceRunHint = "3.70 m/s, the design case for an evacuation. This is the speed the reported escape time is measured at.";
        public const string EscapePaceWalk = "Walk";
        public const string EscapePaceWalkHint = "1.45 m/s, an ordinary walking pace. Best for a walkthrough or a demo: there is time to look into the rooms along the way.";

        public const string EscapeObserverTitle = "Watch from a distance";
        public const string EscapeObserverHint = "The camera pulls far back and the building turns to glass, so the whole run stays in view. Only the person stays solid.";
        public const string EscapeObserverFollow = "Follow the person";
        public const string EscapeObserverFollowHint = "Keeps the person in the middle of the frame from far away, and turns ten times more slowly than the walking camera.";

        public const string EscapeObserverGlassAll = "See through everything";
        public const string EscapeObserverGlassAllHint = "Walls, floors, ceilings, furniture and services all turn to glass. Best for following a route that crosses several floors.";

        public const string EscapeObserverCutaway = "Cut away above the head";
        /// <summary>
        /// The one-metre margin and the way the cut follows stairs are stated here as fixed facts.
        /// They must match the cut that is actually applied.
        /// </summary>
        public const string EscapeObserverCutawayHint = "Slices the model one metre above the person's head and hides everything above it. Nothing turns to glass: you look down into the rooms and corridors as if the roof had been lifted off. The cut follows the person up and down stairs.";

        public const string EscapeObserverOverview = "Show the whole route";
        public const string EscapeObserverOverviewHint = "Frames A, B and everything in between, and never moves. Best for a route that crosses several floors.";
        public const string EscapeAutoNoGoal = "The destination point is not standing on a floor. Check that the destination room is inside the model.";
        public const string EscapeAutoBlockedTooComplex = "There is no walkable way from A to B, and working out a route through the obstacles took longer than the time allowed. A and B are probably in two parts of the model that nothing connects - check that the stairs between them were loaded.";
        public const string EscapeAutoTooShort = "A and B are too close together to walk between.";
        public const string EscapeDeleteRoute = "Delete route";
        public const string EscapeViewReport = "View report";
        public const string EscapeReplay = "Replay in Walk 3D";
        public const string EscapeDeleteSimulation = "Delete simulation";
        public const string EscapeRefresh = "Refresh";
        public const string EscapeClose = "Close";
        public const string EscapeCancel = "Cancel simulation";

        public const string EscapeColDate = "Date";
        public const string EscapeColRoute = "Route";
        public const string EscapeColDistance = "Distance";
        public const string EscapeColTime = "Time";
        public const string EscapeColSpeed = "Avg speed";
        /// <summary>
        /// Date through Elements/events head the simulation history grid. Element ID through
        /// Duration head the list of elements crossed in one report.
        /// </summary>
        public const string EscapeColClashes = "Elements / events";
        public const string EscapeColElementId = "Element ID";
        public const string EscapeColCategory = "Category";
        public const string EscapeColFamily = "Family";
        public const string EscapeColType = "Type";
        public const string EscapeColAt = "At";
        public const string EscapeColDuration = "Duration";

        public const string EscapeNoRouteAvailable = "No escape route in this model yet. Draw one with Revit lines in a plan view and press \"New route from selected lines\", or pick its corners point by point.";
        public const string EscapeNoHistory = "No simulation yet. Pick a route and press START SIMULATION: the result is saved inside this model and stays here.";
        public const string EscapeNoRouteSelected = "Select an escape route first.";
        public const string EscapeNoSimulationSelected = "Select a saved simulation first.";
        public const string EscapeReplayNoRoute = "The route this simulation ran on no longer exists, so it cannot be replayed. The saved report is still available.";
        public const string EscapeReplayCannot = "The simulation cannot be replayed.";
        /// <summary>
        /// The two trailing spaces separate the label from the name of the simulation being
        /// replayed. EscapeRouteCreated, EscapeRouteDeleted, EscapePreparing, EscapeStartedToast
        /// and EscapeSelectedInRevit use the same two-space gap before their value.
        /// </summary>
        public const string EscapeReplaying = "Replaying:  ";

        /// <summary>
        /// Each message names one way a route can be rejected: no points, fewer than two points,
        /// too short to walk, or invalid coordinates.
        /// </summary>
        public const string EscapeRouteEmpty = "This route has no points.";
        public const string EscapeRouteTooFewPoints = "An escape route needs at least two points.";
        public const string EscapeRouteTooShort = "This route is too short to walk.";
        public const string EscapeRouteBadCoordinates = "This route has invalid coordinates.";
        public const string EscapeNeedsPlanView = "Open a floor plan first: points are picked on its work plane.";
        public const string EscapeSelectLinesFirst = "Select the lines that make up the route first.";
        public const string EscapeSelectionHasNoLines = "The selection holds no model or detail lines. Draw the route with the Line tool, select it, and try again.";
        public const string EscapeNoEnvironment = "The 3D environment is not available.";
        public const string EscapeGenericFailure = "The simulation could not be prepared.";
        public const string EscapeCannotStart = "The simulation could not be started.";
        public const string EscapeStalled = "The avatar stopped making progress along the route and the run was abandoned.";
        public const string EscapeTimedOut = "The run took far longer than the route allows and was abandoned.";

        /// <summary>
        /// These are successive pick prompts. The first asks for the start, and the next two ask
        /// for further corners and say that Esc ends the route.
        /// </summary>
        public const string EscapePickFirst = "Click the start of the escape route";
        public const string EscapePickNext = "Click the next corner   -   Esc ends the route";
        public const string EscapePickMore = "Click the next corner, or Esc to finish at the exit";
        /// <summary>
        /// Both end with a space, so the caller appends a name, for example "Route to " + an exit
        /// name.
        /// </summary>
        public const string EscapeRouteTo = "Route to ";
        public const string EscapeRouteFrom = "Route from ";
        public const string EscapeRouteDefaultName = "Escape route";
        public const string EscapeReadingSelection = "Reading the selected lines...";
        public const string EscapePickInRevit = "Pick the route in Revit, then press Esc to finish.";
        public const string EscapeRouteCreated = "Route created:  ";
        public const string EscapeRouteNotCreated = "No route was created.";
        public const string EscapeRouteDeleted = "Route deleted:  ";
        public const string EscapeSimulationDeleted = "Simulation deleted.";
        public const string EscapeSimulationSaved = "Simulation saved to the model.";
        public const string EscapeSelectSimulation = "Select a simulation in the history first.";
        public const string EscapeRefreshed = "Reloaded from the model.";
        public const string EscapePreparing = "Preparing:  ";
        public const string EscapeStartedToast = "Escape simulation:  ";

        public const string EscapeDeleteRouteTitle = "Delete escape route";
        public const string EscapeDeleteRouteBody = "The route is removed from the model. Simulations already run keep their results.";
        public const string EscapeDeleteSimulationTitle = "Delete simulation";
        public const string EscapeDeleteSimulationBody = "The result is removed from the model's history.";
        public const string EscapeConfirmDelete = "Delete";
        public const string EscapeConfirmKeep = "Keep it";

        public const string EscapeDataNotReadable = "The escape data in this model could not be read.";
        /// <summary>
        /// The trailing space lets the unsupported version number be appended directly.
        /// </summary>
        public const string EscapeDataVersionPrefix = "Unsupported escape data version ";
        public const string EscapeErrorPrefix = "Could not open Escape Simulation: ";

        /// <summary>
        /// The HUD headings and the five state words are upper case. The state words cover one run
        /// from preparing to its end: complete, cancelled or failed.
        /// </summary>
        public const string EscapeHudTitle = "ESCAPE SIMULATION";
        public const string EscapeHudElapsed = "ELAPSED";
        public const string EscapeHudDistance = "DISTANCE";
        public const string EscapeHudSpeed = "SPEED";
        public const string EscapeHudClashes = "CLASHES";
        public const string EscapeStartMarker = "START";
        public const string EscapeExitMarker = "EXIT";
        public const string EscapeStatePreparing = "PREPARING";
        public const string EscapeStateRunning = "RUNNING";
        public const string EscapeStateComplete = "COMPLETE";
        public const string EscapeStateCancelled = "CANCELLED";
        public const string EscapeStateFailed = "FAILED";

        public const string EscapeReportTitle = "Escape Simulation Report - Syvonor Avatar";
        public const string EscapeReportHeading = "Escape Simulation Report";
        /// <summary>
        /// The prefix and the suffix surround the word the caller puts between them: "This run
        /// ended as " + a state + ", so distance and time cover only the part that was actually
        /// run."
        /// </summary>
        public const string EscapeReportNotCompletePrefix = "This run ended as ";
        public const string EscapeReportNotCompleteSuffix = ", so distance and time cover only the part that was actually run.";

        public const string EscapeTileRoute = "Route";
        public const string EscapeTileMode = "Movement mode";
        public const string EscapeTileDistance = "Distance";
        public const string EscapeTileTime = "Travel time";
        public const string EscapeTileSpeed = "Average speed";
        public const string EscapeTileUnique = "Elements crossed";
        public const string EscapeTileEvents = "Clash events";

        /// <summary>
        /// These are built as Prefix + the nominal speed + Middle, and the caller adds further text
        /// after the three trailing spaces. The Middle explains why the measured average stays
        /// below the nominal figure.
        /// </summary>
        public const string EscapeNominalPrefix = "Nominal run speed ";
        public const string EscapeNominalMiddle = "  -  the measured average is lower because of cornering, acceleration and braking.   ";

        public const string EscapeClashSection = "ELEMENTS CROSSED";
        public const string EscapeNoClashes = "Nothing was crossed: the route is clear from start to exit.";
        public const string EscapeSelectInRevitHint = "Click a row to select that element in Revit.";
        public const string EscapeSelectedInRevit = "Selected in Revit:  ";

        // ---- Excel estesi (Markups + Escape) ----
        public const string EscapeExportExcel = "Export to Excel";
        public const string EscapeExportTitle = "Export the escape report";
        public const string EscapeExportDoneTitle = "Escape report exported";

        /// <summary>
        /// These are worksheet names. The .xlsx format limits a sheet name to 31 characters and
        /// forbids the characters : \ / ? * [ ] in it, so any rename must stay within those rules.
        /// </summary>
        public const string ExcelMarkupsSheet = "Markups";
        public const string ExcelEscapeSheet = "Escape";

        /// <summary>
        /// The double spaces around the ampersand and between the words spread the sheet titles
        /// out. They are part of the text, not separators.
        /// </summary>
        public const string ExcelMarkupsTitle = "MARKUPS  &  ISSUES";
        public const string ExcelEscapeTitle = "ESCAPE  SIMULATION";

        public const string ExcelMarkupsWord = "markups";
        public const string ExcelOpenWord = "open";
        public const string ExcelInProgressWord = "in progress";
        public const string ExcelResolvedWord = "resolved";
        public const string ExcelCriticalWord = "critical";
        public const string ExcelExportedWord = "exported";
        public const string ExcelResultWord = "Result";
        public const string ExcelFootnote = "Generated by Syvonor Avatar";
        /// <summary>
        /// In spreadsheet header and footer codes, &amp;P is replaced by the page number and &amp;N
        /// by the page count. For example, page 2 of 5 prints "Page 2 of 5". A literal ampersand in
        /// this text would have to be written &amp;&amp;.
        /// </summary>
        public const string ExcelPageOf = "Page &P of &N";

        public const string EscapeExcelNominal = "Nominal run speed";
        public const string EscapeExcelStatus = "Status";

        // ---- Renderer test harness ----
        public const string RendererTestTitle = "Renderer self-test - Syvonor Avatar";
        public const string RendererTestHint = "Check the character for deformation - collapsing shoulders, a pinched neck, fingers flying off - before judging how it looks. Resize this window, then switch to Revit and regenerate a large model: the frame rate here should stay steady.";
        /// <summary>
        /// This notice explains the fallback to the WPF 3D path that XRayBackendNote calls the
        /// compatibility renderer.
        /// </summary>
        public const string RendererUnavailable = "Hardware-accelerated renderer unavailable - using compatibility renderer.";
        public const string SettingsEnvironment = "SKY AND WEATHER";
        public const string SettingsSky = "Show the sky";
        public const string SettingsSkyHint = "Draws a sky behind the model: gradient, sun, and stars at night. With it off the background is a flat colour and the light is the fixed one.";
        public const string SettingsClouds = "Clouds";
        public const string SettingsCloudsHint = "Adds a drifting cloud layer, lit by the afternoon sun.";
        public const string SettingsRain = "Rain";
        /// <summary>
        /// The rain hint describes indoor cover, an overcast sky and reduced sunlight. These are
        /// user-facing promises that must match what the rain effect actually does.
        /// </summary>
        public const string SettingsRainHint = "It rains outdoors only - step under a slab and the rain stops, look out of a window and you see it again. Rain also overcasts the sky and drops the sunlight.";

        public const string SettingsSnapshot = "SNAPSHOTS  (F8 in Walk 3D)";
        public const string SettingsSnapshotFolder = "Folder";
        public const string SettingsSnapshotBrowse = "Choose...";
        public const string SettingsSnapshotBrowseTitle = "Choose the snapshot folder - the file name does not matter";
        /// <summary>
        /// The semicolon lists several patterns under one description, so the first entry accepts
        /// both .png and .jpg files.
        /// </summary>
        public const string SnapshotFileFilter = "Image (*.png;*.jpg)|*.png;*.jpg|All files (*.*)|*.*";
        public const string SettingsSnapshotFormat = "Save as JPEG instead of PNG";
        /// <summary>
        /// This and SettingsSnapshotOverlayHint explain the trade-off of a snapshot option. They
        /// are separate from the on/off labels above them.
        /// </summary>
        public const string SettingsSnapshotFormatHint = "PNG is lossless and survives cropping and enlarging; JPEG files are roughly ten times smaller and are enough for an email.";
        public const string SettingsSnapshotOverlay = "Include measurements and markups";
        public const string SettingsSnapshotOverlayHint = "The crosshair and the panels are never included: they are controls, not content.";

        public const string ValidationTitle = "Renderer validation - Syvonor Avatar";
        public const string ValidationBackend = "Backend";
        public const string ValidationUseD3D = "Direct3D 11";
        public const string ValidationUseWpf = "WPF 3D";
        public const string ValidationShadows = "Shadows";
        public const string ValidationSsao = "SSAO";
        public const string ValidationAa = "Anti-alias";
        public const string ValidationViewFinal = "Final";
        public const string ValidationViewAo = "AO only";
        public const string ValidationViewNormals = "Normals";
        public const string ValidationViewDepth = "Depth";
        public const string ValidationViewLinear = "No tone map";
        public const string ValidationRegionAtlas = "Atlante regioni";
        /// <summary>
        /// The backend, pass and view labels fill the validation window. The view entries name the
        /// individual render outputs that can be shown on their own.
        /// </summary>
        public const string ValidationPassed = "Mark as PASSED";

        public const string PreviewRest = "T-pose";
        public const string PreviewIdle = "Idle";
        public const string PreviewWalk = "Walk";
        public const string PreviewRun = "Run";
        public const string PreviewTriangle = "Triangle";
        public const string PreviewFace = "Close-up";
        public const string PreviewWireframe = "Wireframe";
        /// <summary>
        /// The preview pose labels are mixed case. The state words below are upper case and match
        /// the IDLE/WALK/RUN state readout.
        /// </summary>
        public const string PreviewHeadTurn = "Turn head";
        public const string StateIdle = "IDLE";
        public const string StateWalk = "WALK";
        public const string StateRun = "RUN";
        /// <summary>
        /// The leading spaces let this be appended after a state word such as "WALK" with a gap.
        /// </summary>
        public const string Airborne = "   [airborne]";

        public const string LabelCategory = "Category";
        public const string LabelFamily = "Family";
        public const string LabelType = "Type";
        public const string LabelLevel = "Level";
        public const string LabelElementId = "Element ID";
        public const string LabelMark = "Mark";
        public const string LabelComments = "Comments";
        public const string LabelLink = "Link";
        /// <summary>
        /// These are field labels for the element information panel. They repeat words used as
        /// column headers elsewhere but are kept as their own constants, so the panel can be
        /// reworded without touching the grids.
        /// </summary>
        public const string LabelDistance = "Distance";
    }
}
