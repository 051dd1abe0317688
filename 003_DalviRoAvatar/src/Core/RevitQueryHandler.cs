/*
 * Runs work that the panel asks for later, inside Revit's external-event callback, where the Revit
 * API may be used. Each public Queue method first checks its arguments. A bad request is answered
 * at once through its callback on the caller's thread; otherwise the arguments are wrapped in a
 * Job and passed to Enqueue, which adds the job to a lock-guarded queue and raises Event. When
 * Revit calls Execute, it drains the queue in first-in, first-out order and runs each job against
 * the active UIDocument. Each job reports back through the callbacks it was given, and those
 * callbacks run on the API thread during Execute.
 */
using System;
using System.Collections.Generic;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Util;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalviRo.Avatar.Core;

/// <summary>
/// Punto di ingresso del layer Review nel thread API di Revit.
/// Tutto ciò che tocca il Document passa di qui: il pannello non chiama
/// mai l'API Revit direttamente.
///
/// L'esecuzione è asincrona (Raise non bloccante): i risultati tornano
/// al pannello tramite le callback dei job.
/// </summary>
internal sealed class RevitQueryHandler : IExternalEventHandler
{
    /// <summary>
    /// DescribeJob invokes this with the result of ElementInspector.Describe, on the API thread, so
    /// a handler that updates UI must marshal back itself.
    /// </summary>
    public Action<ElementInfo>? OnDescribed;

    /// <summary>
    /// Enqueue raises this event. While it is null, jobs are still queued, but they run only once a
    /// later Raise makes Revit call Execute.
    /// </summary>
    public ExternalEvent? Event { get; set; }

    /// <summary>Accoda la descrizione di un elemento (da link o dal modello).</summary>
    public void QueueDescribe(long elementId, long linkId, double distanceMeters)
    {
        // Distance is not used here; it is passed unchanged to ElementInspector.Describe when the
        // job runs.
        Enqueue(new DescribeJob
        {
            ElementId = elementId,
            LinkId = linkId,
            Distance = distanceMeters,
        });
    }

    /// <summary>Accoda la selezione e lo zoom dell'elemento indicato.</summary>
    public void QueueSelectInRevit(long elementId, long linkId)
    {
        // When the job runs, a non-zero linkId takes precedence over elementId (see
        // SelectInRevit).
        Enqueue(new SelectJob { ElementId = elementId, LinkId = linkId });
    }

    /// <summary>
    /// Accoda la risoluzione dei riferimenti per il riposizionamento.
    /// On the API thread this fills in, for each ElementRef, the Revit ids,
    /// the category and resets Missing=false when the element is still there.
    /// </summary>
    public void QueueResolve(List<ElementRef> refs, Action done)
    {
        // With nothing to resolve, done runs right away on the caller's thread and Revit is never
        // touched.
        if (refs == null || refs.Count == 0)
        {
            if (done != null)
                done();
            return;
        }
        // The job keeps this same list and writes results into its ElementRef objects on the API
        // thread.
        Enqueue(new ResolveJob { Refs = refs, Done = done });
    }

    /// <summary>
    /// A null store reports false at once. Otherwise SaveReviewJob saves only when the store's
    /// ModelName matches the active document title.
    /// </summary>
    public void QueueSaveReview(ReviewStore store, Action<bool>? done = null)
    {
        if (store == null)
        {
            if (done != null)
                done(false);
            return;
        }
        Enqueue(new SaveReviewJob { Store = store, Done = done });
    }

    public void QueueLoadReview(Action<ReviewStore?> done)
    {
        // There is no way to hand back a loaded store without a callback, so the request is
        // dropped without running.
        if (done == null)
            return;
        Enqueue(new LoadReviewJob { Done = done });
    }

    public void QueueLoadEscape(Action<EscapeStore?> done)
    {
        // Same rule as QueueLoadReview: a request with no callback is ignored.
        if (done == null)
            return;
        Enqueue(new LoadEscapeJob { Done = done });
    }

    public void QueueSaveEscape(EscapeStore store, Action<bool>? done = null)
    {
        // Mirrors QueueSaveReview: a null store reports false at once and nothing is queued.
        if (store == null)
        {
            if (done != null)
                done(false);
            return;
        }
        Enqueue(new SaveEscapeJob { Store = store, Done = done });
    }

    public void QueuePickRoute(
        bool fromSelection, EscapeStore? store,
        Action<EscapeRoute?, string?> done)
    {
        // No checks here; PickRouteJob handles a null store by simply not storing or saving the
        // route.
        Enqueue(new PickRouteJob { FromSelection = fromSelection, Store = store, Done = done });
    }

    public void QueueAutoRoute(EscapeStore? store, Action<EscapeRoute?, string?> done)
    {
        // Any room choice happens in a modal dialog that AutoRouteJob opens on the API thread.
        Enqueue(new AutoRouteJob { Store = store, Done = done });
    }

    public void QueueStartEscape(
        EscapeRoute? route, EscapeStore? store,
        Action<EscapeSimulation> onReport, Action<string> failed)
    {
        // A null route is reported through failed at once, with a fixed message; onReport is never
        // called in that case.
        if (route == null)
        {
            if (failed != null)
                failed("Select an escape route first.");
            return;
        }
        Enqueue(new StartEscapeJob
        {
            Route = route, Store = store, OnReport = onReport, Failed = failed,
        });
    }

    /// <summary>
    /// Runs on the Revit API thread: resolves category, family, type and
    /// level of each clash's element so the report can show something.
    /// One lookup per distinct element is enough.
    /// </summary>
    public void QueueResolveClashes(List<EscapeClashEvent>? clashes, Action done)
    {
        // An empty or null list finishes at once by calling done, as in QueueResolve.
        if (clashes == null || clashes.Count == 0)
        {
            if (done != null)
                done();
            return;
        }
        Enqueue(new ResolveClashesJob { Clashes = clashes, Done = done });
    }

    /// <summary>Traduce i blocker non bloccanti in nomi leggibili per nel log.</summary>
    public void QueueResolveBlockers(List<long[]>? blockers, string? label = null)
    {
        // This request has no callback, because its only output is a log line, so an empty list is
        // simply ignored. Each entry is read as elementId, linkId and a third value.
        if (blockers == null || blockers.Count == 0)
            return;
        Enqueue(new ResolveBlockersJob { Blockers = blockers, Label = label });
    }

    public void QueueShowMarkup(Markup markup, Action<bool, string?>? done = null)
    {
        // A null markup reports done(false, null) at once without queuing.
        if (markup == null)
        {
            if (done != null)
                done(false, null);
            return;
        }
        Enqueue(new ShowMarkupJob { Markup = markup, Done = done });
    }

    // --- BCF --------------------------------------------------------------

    public void QueueExportBcf(
        List<Markup> markups,
        BcfCoordinates? coordinates,
        string filePath,
        string modelName,
        ReviewStore? store,
        Action<bool, string?, int> done)
    {
        // Null or empty markups, or an empty file path, end the request at once with done(false,
        // message, 0).
        if (markups == null || markups.Count == 0 || string.IsNullOrEmpty(filePath))
        {
            if (done != null)
                done(false, "There are no markups to export.", 0);
            return;
        }
        // Store is optional; when it is given, ExportBcfJob saves it into the document after the
        // file has been written.
        Enqueue(new ExportBcfJob
        {
            Markups = markups,
            Coordinates = coordinates,
            FilePath = filePath,
            ModelName = modelName,
            Store = store,
            Done = done,
        });
    }

    public void QueueImportBcf(
        string filePath,
        BcfCoordinates? coordinates,
        ReviewStore store,
        Action<BcfImportOutcome?, string?> done)
    {
        // An empty path or a null store fails at once with done(null, "BCF import failed").
        if (string.IsNullOrEmpty(filePath) || store == null)
        {
            if (done != null)
                done(null, "BCF import failed");
            return;
        }
        Enqueue(new ImportBcfJob
        {
            FilePath = filePath,
            Coordinates = coordinates,
            Store = store,
            Done = done,
        });
    }

    /// <summary>
    /// _gate guards _jobs, because Enqueue and Execute can run on different threads.
    /// </summary>
    private readonly object _gate = new object();
    private readonly Queue<Job> _jobs = new Queue<Job>();

    private void Enqueue(Job job)
    {
        lock (_gate)
        {
            // Backstop: se l'utente spamma comandi prima che l'evento venga processato
            // non accumuliamo job stale all'infinito.
            while (_jobs.Count > 64)
                _jobs.Dequeue();
            // Because the loop trims to 64 before adding, the queue holds at most 65 jobs. For
            // example, a queue of 70 loses its 6 oldest jobs and then gets the new one. Dropped
            // jobs never run, so their callbacks are never called.
            _jobs.Enqueue(job);
        }
        // Raise is called outside the lock. If it throws, the failure is only logged and the job
        // stays queued for a later Execute.
        try
        {
            if (Event != null)
                Event.Raise();
        }
        catch (Exception ex)
        {
            Log.Warn("RevitQueryHandler.Raise: " + ex.Message);
        }
    }

    /// <summary>
    /// Revit calls this on the API thread after Event.Raise, and it runs every job queued up to
    /// that point.
    /// </summary>
    public void Execute(UIApplication app)
    {
        try
        {
            var uidoc = app.ActiveUIDocument;
            // With no active document, the method returns and leaves the jobs queued, so they run
            // on a later Execute that has a document.
            if (uidoc == null || uidoc.Document == null)
                return;
            // The lock is held only while dequeuing, so jobs added while another job runs are
            // picked up by this same loop before it returns.
            while (true)
            {
                Job? job;
                lock (_gate)
                {
                    if (_jobs.Count == 0)
                        return;
                    job = _jobs.Dequeue();
                }
                try
                {
                    // A job that throws is logged and skipped, and the remaining jobs still run.
                    job.Run(uidoc, this);
                }
                catch (Exception ex)
                {
                    Log.Warn("RevitQueryHandler job: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the job loop, such as reading ActiveUIDocument; any jobs
            // not yet run stay queued.
            Log.Error("RevitQueryHandler.Execute", ex);
        }
    }

    public string GetName()
    {
        // Returns the name Revit uses for this external-event handler, as required by
        // IExternalEventHandler.
        return "RaldaLia Avatar - query Revit";
    }

    // ----------------------------------------------------------------
    // Job types
    // ----------------------------------------------------------------

    private abstract class Job
    {
        /// <summary>
        /// Runs on the API thread. Among the jobs here, only DescribeJob uses owner, to read
        /// OnDescribed.
        /// </summary>
        public abstract void Run(UIDocument uidoc, RevitQueryHandler owner);
    }

    private sealed class DescribeJob : Job
    {
        public long ElementId;
        public long LinkId;
        public double Distance;
        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            var info = ElementInspector.Describe(uidoc.Document, ElementId, LinkId, Distance);
            // Reading the delegate into a local first means the null check and the call see the
            // same value, even if OnDescribed is reassigned meanwhile.
            var cb = owner.OnDescribed;
            if (cb != null)
                cb(info);
        }
    }

    private sealed class SelectJob : Job
    {
        public long ElementId;
        public long LinkId;
        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            SelectInRevit(uidoc, ElementId, LinkId);
        }
    }

    private static void SelectInRevit(UIDocument uidoc, long elementId, long linkId)
    {
        // Per elementi da link si seleziona l'istanza del link nel modello host,
        // altrimenti l'elemento stesso; niente se l'id non esiste nell'host.
        try
        {
            // For example, linkId 55 with elementId 123 selects link instance 55 in the host,
            // while linkId 0 selects element 123.
            var id = new ElementId(linkId != 0 ? linkId : elementId);
            var doc = uidoc.Document;
            if (doc.GetElement(id) == null)
                return;
            var ids = new List<ElementId> { id };
            // Selection is replaced, not extended. ShowElements then brings the element into view
            // in the active view.
            uidoc.Selection.SetElementIds(ids);
            uidoc.ShowElements(id);
            Log.Info("Elemento selezionato in Revit: " + id);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed select has no effect on other jobs.
            Log.Warn("SelectInRevit: " + ex.Message);
        }
    }

    private sealed class ResolveJob : Job
    {
        public List<ElementRef> Refs = null!;
        public Action? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            // Each ref is resolved in place: first the document is found (host or link), then the
            // element, then the ref's fields are refreshed. Done is called once at the end,
            // however many refs failed.
            var doc = uidoc.Document;
            foreach (var sceneRef in Refs)
            {
                // Null or empty refs are skipped, and their Missing flag is left as it was.
                if (sceneRef == null || sceneRef.IsEmpty)
                    continue;
                try
                {
                    var candidate = doc;
                    if (sceneRef.LinkId != 0)
                    {
                        // When the link instance is gone or its document is not loaded, linkDoc is
                        // null and the ref is marked Missing.
                        var linkInst = doc.GetElement(new ElementId(sceneRef.LinkId)) as RevitLinkInstance;
                        var linkDoc = linkInst == null ? null : linkInst.GetLinkDocument();
                        if (linkDoc == null)
                        {
                            // link scollegato/rimosso: lo segnaliamo
                            sceneRef.Missing = true;
                            continue;
                        }
                        candidate = linkDoc;
                        // The link name is refreshed from the instance on every resolve.
                        if (linkInst != null)
                            sceneRef.LinkName = linkInst.Name;
                    }

                    // UniqueId prima: e' l'unico stabile tra una sessione e l'altra.
                    Element? element = null;
                    if (!string.IsNullOrEmpty(sceneRef.UniqueId))
                    {
                        // An exception from the lookup is swallowed so that the numeric-id
                        // fallback below can still be tried.
                        try { element = candidate.GetElement(sceneRef.UniqueId); }
                        catch { }
                    }
                    if (element == null && sceneRef.ElementId != 0)
                    {
                        // piano B: l'id numerico del salvataggio precedente.
                        try { element = candidate.GetElement(new ElementId(sceneRef.ElementId)); }
                        catch { }
                    }

                    if (element == null)
                    {
                        sceneRef.Missing = true;
                        continue;
                    }

                    // ElementId is overwritten with the current id. UniqueId is filled only when
                    // it was empty, and Category keeps its old value if the element has no
                    // category.
                    sceneRef.Missing = false;
                    sceneRef.ElementId = element.Id.Value;
                    if (string.IsNullOrEmpty(sceneRef.UniqueId))
                        sceneRef.UniqueId = element.UniqueId;
                    if (element.Category != null)
                        sceneRef.Category = element.Category.Name;
                    sceneRef.Name = element.Name;
                }
                catch (Exception ex)
                {
                    // Any other failure marks the ref Missing and moves on to the next one.
                    sceneRef.Missing = true;
                    Log.Warn("ResolveJob: " + ex.Message);
                }
            }
            var done = Done;
            if (done != null)
                done();
        }
    }

    private sealed class SaveReviewJob : Job
    {
        public ReviewStore Store = null!;
        public Action<bool>? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            // ok stays false unless MarkupStorage.Save itself reports success, so a skipped or
            // failed save reports false.
            bool ok = false;
            try
            {
                var doc = uidoc.Document;
                // Guardia: se il doc attivo non è quello a cui appartiene lo
                // store, salvarlo sul nuovo doc porterebbe dati incoerenti.
                string activeModel = "";
                // If reading Title fails, activeModel stays empty, and an empty value turns off
                // the guard below.
                try { activeModel = doc.Title ?? ""; } catch { }
                // The guard applies only when both names are non-empty, and it ignores case. For
                // example, "Hall A" against "hall a" saves, while "Hall A" against "Hall B" is
                // skipped and reports false.
                if (!string.IsNullOrEmpty(Store.ModelName) && !string.IsNullOrEmpty(activeModel)
                    && !string.Equals(Store.ModelName, activeModel, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn("SaveReviewJob: documento attivo '" + activeModel + "' diverso da '" + Store.ModelName + "': salvataggio saltato");
                }
                else
                {
                    ok = MarkupStorage.Save(doc, Store);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("SaveReviewJob: " + ex.Message);
            }
            // The callback is always invoked, including after a mismatch or an exception.
            var done = Done;
            if (done != null)
                done(ok);
        }
    }

    private sealed class LoadReviewJob : Job
    {
        public Action<ReviewStore?> Done = null!;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            ReviewStore? store = null;
            try
            {
                // A load that throws is logged, and the callback then receives null.
                store = MarkupStorage.Load(uidoc.Document);
            }
            catch (Exception ex)
            {
                Log.Warn("LoadReviewJob: " + ex.Message);
            }
            var done = Done;
            if (done != null)
                done(store);
        }
    }

    // --- Viewer markup: porta la vista di Revit sul markup.

    private sealed class ShowMarkupJob : Job
    {
        public Markup Markup = null!;
        public Action<bool, string?>? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            bool ok = false;
            string? why = null;
            try
            {
                // ViewRestore.Show gives back its own reason through why; an exception's message
                // takes its place.
                ok = ViewRestore.Show(uidoc, Markup, out why);
            }
            catch (Exception ex)
            {
                why = ex.Message;
                Log.Warn("ShowMarkupJob: " + ex.Message);
            }
            var done = Done;
            if (done != null)
                done(ok, why);
        }
    }

    // --- BCF: export e import girano sul thread API.

    private sealed class ExportBcfJob : Job
    {
        public List<Markup> Markups = null!;
        public BcfCoordinates? Coordinates;
        public string FilePath = null!;
        public string ModelName = null!;
        public ReviewStore? Store;
        public Action<bool, string?, int>? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            bool ok = false;
            string? error = null;
            int count = 0;
            try
            {
                // A null Coordinates defaults to BcfCoordinates.Internal.
                var topics = BcfBuilder.Build(uidoc, Markups, Coordinates ?? BcfCoordinates.Internal, ModelName);
                // Build may produce no topics even though QueueExportBcf required a non-empty
                // list; that case ends with an error and count 0.
                if (topics.Count == 0)
                {
                    error = "There are no markups to export.";
                }
                else
                {
                    BcfExport.Write(FilePath, topics);
                    // count is the number of topics written, which can differ from the number of
                    // markups passed in.
                    count = topics.Count;
                    ok = true;

                    // Save's return value is not checked here, so ok reflects only the file write.
                    if (Store != null)
                        MarkupStorage.Save(uidoc.Document, Store);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Error("ExportBcfJob", ex);
            }
            var done = Done;
            if (done != null)
                done(ok, error, count);
        }
    }

    private sealed class ImportBcfJob : Job
    {
        public string FilePath = null!;
        public BcfCoordinates? Coordinates;
        public ReviewStore Store = null!;
        public Action<BcfImportOutcome?, string?>? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            BcfImportOutcome? outcome = null;
            string? error = null;
            try
            {
                var doc = uidoc.Document;

                string activeModel = "";
                try { activeModel = doc.Title ?? ""; } catch { }
                // This uses the same title guard as SaveReviewJob, but here a mismatch returns an
                // error message and a null outcome, and nothing is read from the file.
                if (!string.IsNullOrEmpty(Store.ModelName) && !string.IsNullOrEmpty(activeModel)
                    && !string.Equals(Store.ModelName, activeModel, StringComparison.OrdinalIgnoreCase))
                {
                    error =
                        "The active document is not the model these markups belong to. " +
                        "Open that model and import again.";
                    Log.Warn("ImportBcfJob: documento attivo '" + activeModel + "' diverso da '" + Store.ModelName + "': import annullato");
                }
                else
                {
                    var file = BcfImport.Read(FilePath);
                    // Apply writes the imported markups into Store, using Internal coordinates
                    // when none were given.
                    outcome = BcfBuilder.Apply(uidoc, file, Coordinates ?? BcfCoordinates.Internal, Store);
                    // The store is saved only if at least one topic was counted. A failed save is
                    // only logged, and the outcome is still returned.
                    if (outcome.Total > 0)
                    {
                        if (!MarkupStorage.Save(doc, Store))
                            Log.Warn("ImportBcfJob: markup importati ma non salvati nel documento");
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Error("ImportBcfJob", ex);
            }
            var done = Done;
            if (done != null)
                done(outcome, error);
        }
    }

    private sealed class LoadEscapeJob : Job
    {
        public Action<EscapeStore?> Done = null!;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            EscapeStore? store = null;
            try
            {
                // As in LoadReviewJob, a failure is logged and the callback receives null.
                store = EscapeStorage.Load(uidoc.Document);
            }
            catch (Exception ex)
            {
                Log.Warn("LoadEscapeJob: " + ex.Message);
            }
            var done = Done;
            if (done != null)
                done(store);
        }
    }

    private sealed class SaveEscapeJob : Job
    {
        public EscapeStore Store = null!;
        public Action<bool>? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            bool ok = false;
            try
            {
                var doc = uidoc.Document;
                string activeModel = "";
                try { activeModel = doc.Title ?? ""; } catch { }
                // This is the same model-name guard as SaveReviewJob, applied to the escape store.
                if (!string.IsNullOrEmpty(Store.ModelName) && !string.IsNullOrEmpty(activeModel)
                    && !string.Equals(Store.ModelName, activeModel, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn("SaveEscapeJob: documento attivo '" + activeModel + "' diverso da '" + Store.ModelName + "': salvataggio saltato");
                }
                else
                {
                    ok = EscapeStorage.Save(doc, Store);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("SaveEscapeJob: " + ex.Message);
            }
            var done = Done;
            if (done != null)
                done(ok);
        }
    }

    private sealed class ResolveClashesJob : Job
    {
        public List<EscapeClashEvent> Clashes = null!;
        public Action? Done;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            // The cache stores null results too, so an element that is not found is described once
            // and every clash on it gets the placeholder.
            var doc = uidoc.Document;
            // cache per elemento: un corridoio può dare decine di clash sullo
            // stesso muro - una sola Describe basta
            var cache = new Dictionary<long, ElementInfo?>();
            foreach (var c in Clashes)
            {
                // Clashes with ElementId 0 are skipped and left unchanged.
                if (c == null || c.ElementId == 0)
                    continue;
                try
                {
                    ElementInfo? info;
                    if (!cache.TryGetValue(c.Key, out info))
                    {
                        // Distance 0 is passed because only the element's names are needed here.
                        info = ElementInspector.Describe(doc, c.ElementId, c.LinkId, 0);
                        cache[c.Key] = info;
                    }
                    if (info == null)
                    {
                        // Only Category is set for a missing element; the other name fields keep
                        // their previous values.
                        c.Category = "[element not found]";
                        continue;
                    }
                    c.Category = info.Category;
                    c.FamilyName = info.Family;
                    c.TypeName = info.TypeName;
                    c.LevelName = info.Level;
                    // il nome mostrato per l'elemento è quello del tipo
                    c.ElementName = info.TypeName;
                    // The link name is looked up on the host instance only when it is still empty,
                    // and a failed lookup leaves it empty.
                    if (c.LinkId != 0 && string.IsNullOrEmpty(c.LinkName))
                    {
                        try
                        {
                            var li = doc.GetElement(new ElementId(c.LinkId)) as RevitLinkInstance;
                            if (li != null)
                                c.LinkName = li.Name;
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("ResolveClashesJob: " + ex.Message);
                }
            }
            var done = Done;
            if (done != null)
                done();
        }
    }

    private sealed class ResolveBlockersJob : Job
    {
        public List<long[]>? Blockers;
        public string? Label;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            var doc = uidoc.Document;
            var sb = new System.Text.StringBuilder();
            // This builds a single log line with one segment per entry. For example, [101, 0, 3]
            // might become "Walls / Basic Wall / Generic @ Level 1 (id 101) x3".
            for (int i = 0; i < Blockers!.Count; i++)
            {
                var b = Blockers[i];
                // Entries with fewer than three values are skipped without any separator or text.
                if (b == null || b.Length < 3)
                    continue;
                // The separator is added before the entry is described, so a failing entry still
                // gets its own segment containing the error text.
                if (sb.Length > 0)
                    sb.Append(" | ");
                try
                {
                    var info = ElementInspector.Describe(doc, b[0], b[1], 0);
                    if (info == null)
                    {
                        sb.Append("id ").Append(b[0]).Append(" ").Append("[element not found]");
                    }
                    else
                    {
                        sb.Append(info.Category).Append(" / ").Append(info.Family)
                          .Append(" / ").Append(info.TypeName);
                        // A Level value of "-" is treated like an empty one and omitted.
                        if (!string.IsNullOrEmpty(info.Level) && info.Level != "-")
                            sb.Append(" @ ").Append(info.Level);
                        sb.Append(" (id ").Append(b[0]);
                        if (b[1] != 0)
                            sb.Append(", link ").Append(b[1]);
                        sb.Append(")");
                        if (b[2] > 0)
                            sb.Append(" x").Append(b[2]);
                    }
                }
                catch (Exception ex)
                {
                    sb.Append("id ").Append(b[0]).Append(" [").Append(ex.Message).Append("]");
                }
            }
            // Nothing is logged when no entry produced output. A null Label falls back to the
            // built-in Italian text.
            if (sb.Length > 0)
                Log.Info("Escape: " + (Label ?? "chi ha chiuso la strada") + " - " + sb);
        }
    }

    private sealed class PickRouteJob : Job
    {
        public bool FromSelection;
        public EscapeStore? Store;
        public Action<EscapeRoute?, string?> Done = null!;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            EscapeRoute? route = null;
            string? error = null;
            try
            {
                // RouteBuilder may fill error in either branch; both route and error are passed
                // unchanged to Done.
                route = FromSelection
                    ? RouteBuilder.FromSelection(uidoc, out error)
                    : RouteBuilder.Pick(uidoc, out error);
                if (route != null && Store != null)
                {
                    // A new route is added to Store and saved right away. The save result is not
                    // checked.
                    Store.Add(route);
                    EscapeStorage.Save(uidoc.Document, Store);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Warn("PickRouteJob: " + ex.Message);
            }
            var done = Done;
            if (done != null)
                done(route, error);
        }
    }

    private sealed class AutoRouteJob : Job
    {
        public EscapeStore? Store;
        public Action<EscapeRoute?, string?> Done = null!;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            EscapeRoute? route = null;
            string? error = null;
            try
            {
                var doc = uidoc.Document;

                // Rooms are collected before any window opens, so a model without rooms only
                // returns an error message.
                var rooms = RoomFinder.Collect(doc);
                if (rooms == null || rooms.Count == 0)
                {
                    error = "This model has no placed rooms, so there is nothing to pick. " +
                            "Draw the route instead.";
                }
                else
                {
                    // la finestra ha come owner la finestra principale di Revit
                    IntPtr ownerHandle = IntPtr.Zero;
                    // If the handle cannot be read, it stays IntPtr.Zero and the window opens with
                    // no owner.
                    try { ownerHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
                    catch { }

                    // The dialog is modal and runs on the API thread. Cancelling, or closing
                    // without both rooms chosen, leaves route and error null.
                    var win = new UI.EscapeAbWindow(ownerHandle, rooms);
                    // annullato: nessun errore, il pannello non deve dire niente
                    if (win.ShowDialog() == true && win.From != null && win.To != null)
                    {
                        // FromTwoPoints may return null and set error; only a non-null route is
                        // added and saved.
                        route = RouteBuilder.FromTwoPoints(doc, win.From, win.To, out error);
                        if (route != null && Store != null)
                        {
                            Store.Add(route);
                            EscapeStorage.Save(doc, Store);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Warn("AutoRouteJob: " + ex.Message);
            }
            var done = Done;
            if (done != null)
                done(route, error);
        }
    }

    private sealed class StartEscapeJob : Job
    {
        public EscapeRoute Route = null!;
        public EscapeStore? Store;
        public Action<EscapeSimulation> OnReport = null!;
        public Action<string>? Failed;

        public override void Run(UIDocument uidoc, RevitQueryHandler owner)
        {
            try
            {
                // Walk3DSession receives OnReport unchanged. Failed is called only when
                // StartEscape throws, with that exception's message.
                Walk3DSession.StartEscape(uidoc.Application, Route, Store, OnReport);
            }
            catch (Exception ex)
            {
                Log.Error("StartEscapeJob", ex);
                var failed = Failed;
                if (failed != null)
                    failed(ex.Message);
            }
        }
    }
}
