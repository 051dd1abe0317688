/*
 * Converts between the review archive's markups and BCF topics, in both directions. On export,
 * Build makes one topic per markup. Each topic gets a GUID derived from the model name and the
 * markup id, a camera moved into the chosen coordinate frame, a component naming the Revit element
 * by numeric id and IFC GUID, and a PNG snapshot rendered from an oriented 3D view in a temporary
 * folder. On import, Apply first resolves every IFC GUID in the file with one scan of the host
 * document and then its loaded links. It then matches each topic to a markup by its stored topic
 * GUID, or by recomputing the GUID of markups that lack one, and overwrites that markup's text,
 * camera and element, or adds a new markup. TargetTransform is used directly on export and
 * inverted on import, so both directions share the same coordinate choice. The import counts are
 * returned in a BcfImportOutcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// BCF in entrambi i versi: dai markup ai topic con camera, componente e
    /// istantanea, e dai topic letti ai markup dell'archivio.
    /// </summary>
    internal static class BcfBuilder
    {
        /// <summary>Lato maggiore dell'istantanea, in pixel.</summary>
        private const int SnapshotPixels = 1200;

        /// <summary>
        /// I topic dei markup. Un'istantanea che non esce non abortisce il file:
        /// l'errore viene scritto nel diario e il topic resta senza immagine.
        /// </summary>
        public static List<BcfTopic> Build(
            UIDocument uidoc, IList<Markup> markups, BcfCoordinates coordinates, string modelName)
        {
            List<BcfTopic> topics = new List<BcfTopic>();
            // Missing inputs give an empty list rather than null, so callers can always iterate
            // the result.
            if (uidoc == null || uidoc.Document == null || markups == null) return topics;

            Document doc = uidoc.Document;
            Transform toTarget = TargetTransform(doc, coordinates);
            // All snapshots share this one temporary root. Each snapshot works in its own
            // subfolder, and the whole root is removed after the loop.
            string snapshotDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RaldaLiaAvatarBcf");

            int index = 0;
            foreach (Markup m in markups)
            {
                if (m == null) continue;
                // The index counts only non-null markups and starts at 1, so a list of A, null and
                // B gives A index 1 and B index 2.
                index++;

                // Topic can write a newly derived BcfTopicGuid back onto the markup itself.
                // Exporting therefore changes markups that had no GUID yet.
                BcfTopic t = Topic(doc, m, toTarget, modelName, index);
                try
                {
                    // Snapshot can also return null without throwing, for example when the view
                    // cannot be oriented. In either case the topic is still added, just without an
                    // image.
                    t.Snapshot = Snapshot(uidoc, m, snapshotDir);
                }
                catch (Exception ex)
                {
                    Log.Warn("BCF: istantanea non riuscita per " + m.Id + ": " + ex.Message);
                }
                topics.Add(t);
            }

            try
            {
                // Failing to remove the temporary root is only logged. The topics already built
                // are still returned.
                if (System.IO.Directory.Exists(snapshotDir)) System.IO.Directory.Delete(snapshotDir, true);
            }
            catch (Exception ex) { Log.Warn("BCF: cartella temporanea non rimossa: " + ex.Message); }

            return topics;
        }

        // ==================================================================
        // Import
        // ==================================================================

        /// <summary>
        /// Applica un file BCF all'archivio: aggiorna i markup conosciuti e crea
        /// quelli nuovi, senza toccare il modello.
        /// </summary>
        public static BcfImportOutcome Apply(UIDocument uidoc, BcfFile file, BcfCoordinates coordinates, ReviewStore store)
        {
            BcfImportOutcome outcome = new BcfImportOutcome();
            if (uidoc == null || uidoc.Document == null || file == null || store == null) return outcome;

            Document doc = uidoc.Document;
            // The inverse maps file coordinates back to internal ones, undoing what export applied
            // with the same coordinate choice.
            Transform toInternal = TargetTransform(doc, coordinates).Inverse;

            Log.Info("BCF import: coordinate " + coordinates + ", " + file.Topics.Count + " topic da " + (file.Version ?? "?"));

            // All element lookups happen here, before the topic loop, so the model is scanned once
            // for the whole file instead of once per topic.
            Dictionary<string, Found> byGuid = ResolveAll(doc, file, outcome);

            foreach (BcfTopicRead t in file.Topics)
            {
                if (t == null) continue;

                // The stored topic GUID is tried first. The slower recomputation in Exported is
                // only a fallback for markups that were exported before their GUID was saved.
                Markup existing = store.FindByBcfTopic(t.Guid) ?? Exported(store, t.Guid);
                Markup m = existing ?? new Markup();
                // Writing the GUID also onto a markup found through Exported means the next import
                // finds it directly through FindByBcfTopic.
                m.BcfTopicGuid = t.Guid;
                m.Title        = Clean(t.Title);
                m.Comment      = Body(t);
                m.Kind         = KindOf(t.TopicType);
                m.Priority     = PriorityOf(t.Priority);
                m.Status       = StatusOf(t.TopicStatus);
                // Title, comment, kind, priority and status are always overwritten from the file.
                // Author and creation date are set only on new markups, so an existing markup
                // keeps its own.
                if (existing == null)
                {
                    m.Author    = Clean(t.CreationAuthor);
                    m.CreatedAt = Instant(t.CreationDate);
                }

                // The existing flag lets ApplyCamera keep a rigged camera on a known markup.
                // ApplyCamera runs before ApplyElement because it sets Position, which a resolved
                // element centre then replaces.
                ApplyCamera(m, t, toInternal, existing != null);
                ApplyElement(doc, m, t, byGuid);

                // Every non-null topic counts as exactly one of Added or Updated, which is what
                // BcfImportOutcome.Total adds up.
                if (existing == null) { store.Add(m); outcome.Added++; }
                else outcome.Updated++;

                // When no element resolves, ApplyElement leaves an existing reference in place. A
                // previously linked markup can therefore still be counted here.
                if (m.Element != null && !m.Element.IsEmpty && !m.Element.Missing) outcome.WithElement++;
            }

            // Touch is called only when existing markups changed. New markups reach the store
            // through Add.
            if (outcome.Updated > 0) store.Touch();
            foreach (string p in file.Problems) outcome.Problems.Add(p);

            Log.Info("BCF importato: " + outcome.Added + " nuovi, " + outcome.Updated + " aggiornati, "
                     + outcome.WithElement + " con elemento");
            return outcome;
        }

        /// <summary>
        /// Un markup senza identita' BCF il cui GUID ricalcolato coincide con quello
        /// del topic: e' un markup esportato prima di essere salvato col suo GUID.
        /// </summary>
        private static Markup Exported(ReviewStore store, string topicGuid)
        {
            if (string.IsNullOrEmpty(topicGuid)) return null;
            // The sample of recomputed GUIDs only feeds the log line below. It stops growing once
            // past 400 characters, so it can end slightly longer than that.
            System.Text.StringBuilder sample = new System.Text.StringBuilder();
            foreach (Markup m in store.Markups)
            {
                // Only markups with an id and no BCF identity are candidates. Markups that already
                // carry a GUID were already checked by FindByBcfTopic.
                if (m == null || !string.IsNullOrEmpty(m.BcfTopicGuid)) continue;
                if (string.IsNullOrEmpty(m.Id)) continue;
                // This is the same call Topic uses at export, so a match requires the store's
                // model name to equal the name used when the file was written.
                string recomputed = BcfExport.TopicGuid(store.ModelName, m.Id, "");
                if (string.Equals(recomputed, topicGuid, StringComparison.OrdinalIgnoreCase)) { Log.Info("BCF: " + topicGuid + " riconosciuto come " + m.Id + " ricalcolando l'identita'"); return m; }
                if (sample.Length < 400) sample.Append("  ").Append(m.Id).Append(" -> ").Append(recomputed);
            }
            Log.Info("BCF: " + topicGuid + " non riconosciuto. Modello '" + (store.ModelName ?? "(nullo)") + "', candidati senza identita':" + (sample.Length > 0 ? sample.ToString() : " nessuno"));
            return null;
        }

        private static string Body(BcfTopicRead t)
        {
            // Description first, then each comment, joined by a blank line. For example,
            // description A with comments B and C gives A, blank line, B, blank line, C.
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(t.Description)) parts.Add(Clean(t.Description));
            if (t.Comments != null)
                foreach (string c in t.Comments) parts.Add(Clean(c));
            return string.Join(Environment.NewLine + Environment.NewLine, parts.ToArray());
        }

        /// <summary>
        /// La camera del markup da quella del file. Un markup esistente con rig
        /// conserva il proprio.
        /// </summary>
        private static void ApplyCamera(Markup m, BcfTopicRead t, Transform toInternal, bool existing)
        {
            // A topic without a camera leaves the markup's camera as it is. So does an existing
            // markup whose camera has a rig.
            if (!t.HasCamera) return;
            if (existing && m.Camera != null && m.Camera.HasRig) return;

            // Only the eye point is converted from metres into internal units. The direction and
            // up vectors below are rotated by the transform but not scaled.
            XYZ eye = toInternal.OfPoint(new XYZ(AvatarUnits.M(t.EyeX), AvatarUnits.M(t.EyeY), AvatarUnits.M(t.EyeZ)));
            XYZ dir = toInternal.OfVector(new XYZ(t.DirX, t.DirY, t.DirZ));
            // A zero-length direction abandons the camera entirely, leaving the old camera and
            // position unchanged.
            if (dir.GetLength() < 1e-9) return;
            dir = dir.Normalize();

            XYZ up = toInternal.OfVector(new XYZ(t.UpX, t.UpY, t.UpZ));
            // A missing up vector falls back to world Z so that Normalize never sees a zero
            // vector.
            if (up.GetLength() < 1e-9) up = XYZ.BasisZ;
            up = up.Normalize();

            CameraState cam = new CameraState();
            cam.Eye = new Vec3(eye.X, eye.Y, eye.Z);
            cam.Up = new Vec3(up.X, up.Y, up.Z);
            cam.FovDegrees = t.FieldOfView;
            // Cameras built from BCF never carry a rig, so a later import may replace them.
            cam.HasRig = false;

            // BCF gives a direction but no target, so the target is placed 5 m along the view
            // direction. With the eye at the origin looking along X, the target is 5 m out on X.
            XYZ target = eye + dir * AvatarUnits.M(5.0);
            cam.Target = new Vec3(target.X, target.Y, target.Z);
            m.Camera = cam;
            Log.Info("BCF camera: file(m) " + t.EyeX.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + t.EyeY.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + t.EyeZ.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                     "  ->  interno(ft) " + eye.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + eye.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + eye.Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                     "  = (m) " + AvatarUnits.ToMeters(eye.X).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + AvatarUnits.ToMeters(eye.Y).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + AvatarUnits.ToMeters(eye.Z).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            // The markup is anchored 2.5 m in front of the eye. ApplyElement overwrites this with
            // the element centre when an element is found.
            XYZ anchor = eye + dir * AvatarUnits.M(2.5);
            m.Position = new Vec3(anchor.X, anchor.Y, anchor.Z);
        }

        /// <summary>
        /// Il riferimento a Revit dietro al topic: prima l'IfcGuid dei componenti,
        /// poi l'AuthoringToolId come id dell'elemento nel documento di lavoro.
        /// </summary>
        private static void ApplyElement(Document doc, Markup m, BcfTopicRead t, Dictionary<string, Found> byGuid)
        {
            Found found = null;

            // Components are tried in order and the first one that resolves wins. For each
            // component, its IFC GUID is looked up in the pre-built map, then its AuthoringToolId
            // is tried as a host element id.
            foreach (BcfComponent c in t.Components)
            {
                if (c == null) continue;
                if (!string.IsNullOrEmpty(c.IfcGuid) && byGuid.TryGetValue(c.IfcGuid, out found) && found != null) break;
                found = HostElement(doc, c.AuthoringToolId);
                if (found != null) break;
            }
            // When nothing resolves, an existing reference is kept untouched. A new markup gets an
            // empty ElementRef instead of null.
            if (found == null)
            {
                if (m.Element == null) m.Element = new ElementRef();
                return;
            }

            ElementRef r = new ElementRef();
            r.ElementId   = found.Id.Value;
            r.UniqueId    = found.UniqueId;
            r.LinkId      = found.LinkInstanceId;
            r.LinkName    = found.LinkName;
            r.Category    = found.Category;
            r.Name        = found.Name;
            r.Missing     = false;
            m.Element     = r;

            // Without a bounding box the centre stays null and the position from the camera is
            // kept.
            if (found.Centre != null)
            {
                XYZ centre = found.Centre;
                // A linked element's centre is in link coordinates and is brought into the host.
                if (found.LinkInstanceId != 0)
                {
                    // The link instance's total transform maps link coordinates into host
                    // coordinates.
                    RevitLinkInstance li = doc.GetElement(new ElementId(found.LinkInstanceId)) as RevitLinkInstance;
                    if (li != null) centre = li.GetTotalTransform().OfPoint(centre);
                }
                m.Position = new Vec3(centre.X, centre.Y, centre.Z);
            }
        }

        /// <summary>
        /// Un'unica passata degli elementi per tutto il file: si raccolgono gli
        /// IfcGuid cercati, si scandisce il documento di lavoro e poi ogni link
        /// finche' resta qualcosa da trovare.
        /// </summary>
        private static Dictionary<string, Found> ResolveAll(Document doc, BcfFile file, BcfImportOutcome outcome)
        {
            // Ordinal comparison, because the compressed 22-character IFC GUID alphabet uses both
            // upper and lower case letters.
            Dictionary<string, Found> found = new Dictionary<string, Found>(StringComparer.Ordinal);
            HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (BcfTopicRead t in file.Topics)
            {
                if (t == null) continue;
                foreach (BcfComponent c in t.Components)
                    if (c != null && !string.IsNullOrEmpty(c.IfcGuid))
                        wanted.Add(c.IfcGuid);
            }
            // A file without IFC GUIDs skips scanning altogether.
            if (wanted.Count == 0) return found;

            // The host document is scanned first with link id 0. A GUID found there is removed
            // from wanted and is never searched for in the links.
            Scan(doc, 0L, null, wanted, found);
            if (wanted.Count > 0)
                foreach (RevitLinkInstance li in Links(doc))
                {
                    Document link = null;
                    try { link = li.GetLinkDocument(); }
                    catch { }
                    if (link == null) continue;
                    string name = "";
                    try { name = li.Name; } catch { }
                    // Recording the link instance id lets ApplyElement later bring the element
                    // centre into host coordinates.
                    Scan(link, li.Id.Value, name, wanted, found);
                    if (wanted.Count == 0) break;
                }

            // Unresolved counts distinct IFC GUIDs that were not found, not topics.
            outcome.Unresolved = wanted.Count;
            return found;
        }

        // Elementi del documento indicizzati per IfcGUID. Un elemento che non si
        // riesce a indicizzare viene saltato senza abortire la passata.
        private static void Scan(Document doc, long linkInstanceId, string linkName, HashSet<string> wanted, Dictionary<string, Found> found)
        {
            try
            {
                // Only instances are scanned, and elements without a category are skipped,
                // matching the check in HostElement.
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    if (e == null || e.Category == null) continue;
                    string guid;
                    try
                    {
                        // An element whose export id or IFC GUID cannot be computed is skipped
                        // instead of ending the scan.
                        Guid exportId = ExportUtils.GetExportId(doc, e.Id);
                        guid = BcfExport.IfcGuid(exportId);
                    }
                    catch { continue; }
                    if (!wanted.Contains(guid)) continue;

                    // The GUID is removed from wanted after its first match, so if two elements
                    // share a GUID, the first one met wins.
                    found[guid] = Describe(e, linkInstanceId, linkName);
                    wanted.Remove(guid);
                    // The scan stops as soon as every wanted GUID is found, which can avoid
                    // walking the rest of the document.
                    if (wanted.Count == 0) return;
                }
            }
            catch (Exception ex) { Log.Warn("BCF: passata sugli elementi non riuscita: " + ex.Message); }
        }

        private static IEnumerable<RevitLinkInstance> Links(Document doc)
        {
            List<RevitLinkInstance> links = new List<RevitLinkInstance>();
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                {
                    RevitLinkInstance li = e as RevitLinkInstance;
                    if (li != null) links.Add(li);
                }
            }
            catch (Exception ex) { Log.Warn("BCF: link non elencati: " + ex.Message); }
            return links;
        }

        /// <summary>Cerca l'elemento nel documento di lavoro dall'id numerico
        /// scritto come AuthoringToolId.</summary>
        private static Found HostElement(Document doc, string authoringToolId)
        {
            if (string.IsNullOrEmpty(authoringToolId)) return null;

            long raw;
            // Only a positive integer, after trimming, is accepted. For example, " 12345 "
            // resolves to 12345, while "abc", "0" or "-5" give null.
            if (!long.TryParse(authoringToolId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out raw) || raw <= 0) return null;

            try
            {
                Element e = doc.GetElement(new ElementId(raw));
                // Elements without a category are rejected here too, so both lookup paths return
                // the same kind of element.
                if (e == null || e.Category == null) return null;
                return Describe(e, 0L, null);
            }
            catch { return null; }
        }

        /// <summary>I dati dell'elemento gia' letti, senza tenerne il riferimento.</summary>
        private static Found Describe(Element e, long linkInstanceId, string linkName)
        {
            // Each property is read in its own try, so one failing read still leaves the others
            // filled. Unread strings stay empty.
            Found f = new Found();
            f.Id = e.Id;
            f.LinkInstanceId = linkInstanceId;
            try { f.UniqueId = e.UniqueId; } catch { }
            try { f.Name = e.Name; } catch { }
            try { f.Category = e.Category != null ? e.Category.Name : ""; } catch { }
            f.LinkName = linkName ?? "";
            try
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                // The centre is the middle of the element's bounding box, in the coordinates of
                // the element's own document. For a linked element these are link coordinates.
                if (b != null) f.Centre = (b.Min + b.Max) * 0.5;
            }
            catch { }
            return f;
        }

        private sealed class Found
        {
            public ElementId  Id;
            public long       LinkInstanceId;
            public XYZ        Centre;
            public string     UniqueId = "";
            public string     Name     = "";
            public string     Category = "";
            public string     LinkName = "";
        }

        // ------------------------------------------------------------------
        // Conversioni
        // ------------------------------------------------------------------

        private static MarkupStatus StatusOf(string status)
        {
            // Spaces are removed, so "In Progress" becomes "inprogress" and maps to InProgress.
            // Empty or unknown values map to Open.
            string s = (status ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            if (s == "closed" || s == "resolved" || s == "done" || s == "fixed") return MarkupStatus.Resolved;
            if (s == "inprogress" || s == "active" || s == "assigned" || s == "reopened") return MarkupStatus.InProgress;
            return MarkupStatus.Open;
        }

        private static MarkupPriority PriorityOf(string priority)
        {
            // Unlike status, spaces are not removed here. "Normal", which Priority writes for
            // Medium, falls to the Medium default.
            string p = (priority ?? "").Trim().ToLowerInvariant();
            if (p == "low" || p == "minor") return MarkupPriority.Low;
            if (p == "high" || p == "major") return MarkupPriority.High;
            if (p == "critical" || p == "blocker") return MarkupPriority.Critical;
            return MarkupPriority.Medium;
        }

        private static MarkupKind KindOf(string type)
        {
            // Any unrecognised or empty type becomes Issue.
            string k = (type ?? "").Trim().ToLowerInvariant();
            if (k == "comment" || k == "remark") return MarkupKind.Comment;
            if (k == "question" || k == "request" || k == "info") return MarkupKind.Question;
            if (k == "warning" || k == "error" || k == "fault" || k == "clash") return MarkupKind.Warning;
            if (k == "note") return MarkupKind.Note;
            return MarkupKind.Issue;
        }

        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                // A capo e tabulazione passano; gli altri caratteri di controllo
                // lascerebbero XML non valido.
                if (c >= 32 || c == 10 || c == 13 || c == 9) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        // ------------------------------------------------------------------
        // Componente
        // ------------------------------------------------------------------

        private static BcfTopic Topic(Document doc, Markup m, Transform toTarget, string modelName, int index)
        {
            // A markup without a topic GUID gets one derived from the model name and its id,
            // written back on the markup. Exported repeats this same derivation to recognise the
            // markup on import.
            if (string.IsNullOrEmpty(m.BcfTopicGuid)) m.BcfTopicGuid = BcfExport.TopicGuid(modelName, m.Id, "");

            BcfTopic t = new BcfTopic();
            t.Guid           = m.BcfTopicGuid;
            // The viewpoint GUID is derived from the topic GUID, so it stays the same across
            // repeated exports.
            t.ViewpointGuid  = BcfExport.TopicGuid(m.BcfTopicGuid, "", "viewpoint");
            t.Id             = m.Id ?? "";
            t.Title          = m.Title ?? "";
            t.Description    = m.Comment ?? "";
            t.TopicType      = ExcelExport.Label(m.Kind);
            t.TopicStatus    = Status(m.Status);
            t.Priority       = Priority(m.Priority);
            // A missing or unreadable creation date becomes the current UTC time.
            t.CreationDate   = Instant(m.CreatedAt);
            t.CreationAuthor = m.Author ?? "";
            t.Index          = index;

            Camera(m, toTarget, t);

            BcfComponent comp = Component(doc, m);
            // A component is added only when Valid finds at least one identifier.
            if (comp != null) t.Components.Add(comp);

            return t;
        }

        /// <summary>
        /// La camera del topic dal riquadro del markup (<see cref="ViewRestore.Frame"/>).
        /// Senza riquadro non c'e' vista.
        /// </summary>
        private static void Camera(Markup m, Transform toTarget, BcfTopic t)
        {
            XYZ anchor, viewDir, up;
            // Without a frame from ViewRestore, the topic is written with HasCamera false and no
            // camera values.
            if (!ViewRestore.Frame(m, out anchor, out viewDir, out up)) { t.HasCamera = false; return; }

            // The eye is transformed and then converted to metres. The direction and up vectors
            // are only transformed and normalised, since they are unitless.
            XYZ eye = toTarget.OfPoint(anchor);
            XYZ dir = toTarget.OfVector(viewDir).Normalize();
            XYZ upM = toTarget.OfVector(up).Normalize();
            t.HasCamera = true;
            t.EyeX = AvatarUnits.ToMeters(eye.X);
            t.EyeY = AvatarUnits.ToMeters(eye.Y);
            t.EyeZ = AvatarUnits.ToMeters(eye.Z);
            t.DirX = dir.X;
            t.DirY = dir.Y;
            t.DirZ = dir.Z;
            t.UpX = upM.X;
            t.UpY = upM.Y;
            t.UpZ = upM.Z;
            // 55 degrees is used when the markup has no camera state.
            t.FieldOfView = m.Camera != null ? m.Camera.FovDegrees : 55.0;
        }

        private static BcfComponent Component(Document doc, Markup m)
        {
            ElementRef e = m.Element;
            if (e == null || e.IsEmpty) return null;

            BcfComponent c = new BcfComponent();
            // L'AuthoringToolId e' il numero dell'elemento nel documento che lo
            // contiene: se l'elemento e' nel link, questo e' il suo id nel link.
            c.AuthoringToolId = e.ElementId != 0 ? e.ElementId.ToString(CultureInfo.InvariantCulture) : "";

            try
            {
                Document owner = doc;
                // For a linked element, the IFC GUID must be computed in the link document,
                // because that document owns the element.
                if (e.LinkId != 0)
                {
                    RevitLinkInstance li = doc.GetElement(new ElementId(e.LinkId)) as RevitLinkInstance;
                    Document link = li != null ? li.GetLinkDocument() : null;
                    // When the link is unloaded, only the numeric id can be written. Valid drops
                    // the component if that id is empty too.
                    if (link == null) return Valid(c);
                    owner = link;
                }

                ElementId id = ElementIdOf(owner, e);
                // An element that no longer exists gets no IFC GUID, but its numeric id is still
                // written.
                if (id == null || id == ElementId.InvalidElementId) return Valid(c);

                Guid guid = ExportUtils.GetExportId(owner, id);
                // An empty export id is not encoded, so no all-zero IFC GUID is ever written.
                if (guid != Guid.Empty) c.IfcGuid = BcfExport.IfcGuid(guid);
            }
            catch (Exception ex) { Log.Warn("BCF: IFC GUID non ricavato per " + m.Id + ": " + ex.Message); }

            return Valid(c);
        }

        private static BcfComponent Valid(BcfComponent c)
        {
            // A component is kept when it has either identifier, and dropped when both are empty.
            return string.IsNullOrEmpty(c.IfcGuid) && string.IsNullOrEmpty(c.AuthoringToolId) ? null : c;
        }

        private static ElementId ElementIdOf(Document owner, ElementRef r)
        {
            // UniqueId is tried first, then the numeric id. The numeric id is accepted only if it
            // still names an element in the owner document.
            if (!string.IsNullOrEmpty(r.UniqueId))
            {
                try
                {
                    Element byUid = owner.GetElement(r.UniqueId);
                    if (byUid != null) return byUid.Id;
                }
                catch { /* UniqueId non valido: si ripiega sull'id numerico */ }
            }
            // Zero means no numeric id was recorded.
            if (r.ElementId == 0) return null;
            ElementId id = new ElementId(r.ElementId);
            try { return owner.GetElement(id) != null ? id : null; }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // Coordinate
        // ------------------------------------------------------------------

        /// <summary>
        /// La trasformata dalle coordinate interne a quelle scelte per il file.
        /// </summary>
        private static Transform TargetTransform(Document doc, BcfCoordinates coordinates)
        {
            try
            {
                switch (coordinates)
                {
                    case BcfCoordinates.Shared:
                        // The inverse of the active project location's total transform maps
                        // internal coordinates into shared coordinates.
                        return doc.ActiveProjectLocation.GetTotalTransform().Inverse;

                    case BcfCoordinates.ProjectBasePoint:
                        // Only a translation that moves the base point to the origin is applied
                        // here, without rotation. With the base point at (10, 5, 0), an internal
                        // point (12, 5, 0) becomes (2, 0, 0).
                        BasePoint bp = BasePoint.GetProjectBasePoint(doc);
                        XYZ o = bp != null ? bp.Position : XYZ.Zero;
                        return Transform.CreateTranslation(new XYZ(-o.X, -o.Y, -o.Z));

                    default:
                        return Transform.Identity;
                }
            }
            catch (Exception ex)
            {
                // Any failure falls back to internal coordinates. The file is still written, only
                // in a different frame.
                Log.Warn("BCF: trasformata " + coordinates + " non ottenuta, si usano le coordinate interne: " + ex.Message);
                return Transform.Identity;
            }
        }

        // ------------------------------------------------------------------
        // Istantanea
        // ------------------------------------------------------------------

        /// <summary>
        /// La vista e' orientata con <see cref="ViewRestore.Orient"/> e poi esportata
        /// come PNG in una cartella temporanea.
        /// </summary>
        private static byte[] Snapshot(UIDocument uidoc, Markup m, string tempRoot)
        {
            Document doc = uidoc.Document;

            string reason;
            // Orient returns null with a reason instead of throwing, and the topic then simply has
            // no snapshot.
            View3D v = ViewRestore.Orient(doc, m, out reason);
            if (v == null) { Log.Warn("BCF: vista non orientata per " + m.Id + ": " + reason); return null; }

            // A fresh subfolder per snapshot guarantees that listing it below finds only the image
            // from this export.
            string dir = System.IO.Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                ImageExportOptions opts = new ImageExportOptions();
                opts.ExportRange = ExportRange.SetOfViews;
                // This is only a base path. The exported file is found afterwards by listing the
                // folder, not by rebuilding its name.
                opts.FilePath = System.IO.Path.Combine(dir, "snapshot");
                opts.HLRandWFViewsFileType = ImageFileType.PNG;
                opts.ShadowViewsFileType = ImageFileType.PNG;
                opts.ImageResolution = ImageResolution.DPI_150;
                opts.ZoomType = ZoomFitType.FitToPage;
                opts.FitDirection = FitDirectionType.Horizontal;
                // PixelSize assegnato per ultimo, dopo la risoluzione.
                opts.PixelSize = SnapshotPixels;

                opts.SetViewsAndSheets(new List<ElementId> { v.Id });

                doc.ExportImage(opts);

                string[] files = System.IO.Directory.GetFiles(dir);
                // An export that produces no file gives no snapshot instead of an error.
                if (files.Length == 0) return null;
                return System.IO.File.ReadAllBytes(files[0]);
            }
            finally
            {
                // The per-snapshot folder is deleted even when the export throws. Build removes
                // the shared root afterwards.
                try { System.IO.Directory.Delete(dir, true); } catch { }
            }
        }

        // ------------------------------------------------------------------
        // Scrittura
        // ------------------------------------------------------------------

        private static string Status(MarkupStatus s)
        {
            // Read back by StatusOf, "Open" becomes Open, "In Progress" becomes InProgress, and
            // "Closed" becomes Resolved. An Assigned markup therefore returns as InProgress.
            switch (s)
            {
                case MarkupStatus.Open:       return "Open";
                case MarkupStatus.InProgress:
                case MarkupStatus.Assigned:   return "In Progress";
                // Resolved and Closed are written as "Closed"; Assigned is still in progress.
                default:                      return "Closed";
            }
        }

        private static string Priority(MarkupPriority p)
        {
            // Every value other than Low, Medium and High is written as "Critical". Read back by
            // PriorityOf, "Normal" falls to Medium through its default branch.
            switch (p)
            {
                case MarkupPriority.Low:    return "Low";
                case MarkupPriority.Medium: return "Normal";
                case MarkupPriority.High:   return "High";
                default:                    return "Critical";
            }
        }

        /// <summary>Data ISO in UTC, pronta per il campo <c>date</c>.</summary>
        private static string Instant(string iso)
        {
            DateTime when;
            // A string without a time zone is taken as UTC and one with an offset is converted to
            // UTC. Empty or unparseable input uses the current time. The output has whole seconds,
            // with any fraction dropped.
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
                when = DateTime.UtcNow;
            return when.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Counters for a single Apply call.
    /// </summary>
    internal sealed class BcfImportOutcome
    {
        public int Added;
        public int Updated;
        public int WithElement;
        /// <summary>
        /// Number of distinct IFC GUIDs from the file that no scanned document contained.
        /// </summary>
        public int Unresolved;
        public int Total { get { return Added + Updated; } }
        /// <summary>
        /// Problems reported by the file reader, copied here by Apply.
        /// </summary>
        public readonly List<string> Problems = new List<string>();
    }
}
