using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// Brings a markup back to the screen. It finds or creates the working 3D view, orients that view
    /// with the markup's saved camera and activates it. The markup's element is then selected.
    /// Failures come back as an error message for the caller to show.
    /// </summary>
    internal static class ViewRestore
    {
        /// <summary>
        /// Find matches this name ignoring case. A view renamed away from it, or given the
        /// timestamped name in Create, is not found again, and the next restore creates another
        /// view.
        /// </summary>
        public const string ViewName = "RaldaLia Avatar - Markup";

        public static bool Show(UIDocument uidoc, Markup markup, out string error)
        {
            error = null;
            if (uidoc == null || uidoc.Document == null) { error = "No active document."; return false; }
            if (markup == null) { error = "Select a markup first."; return false; }
            // Orient commits its transaction before the view is activated below.
            View3D view = Orient(uidoc.Document, markup, out error);
            if (view == null) return false;
            try { uidoc.ActiveView = view; }
            catch (Exception ex)
            {
                // A view that cannot be activated directly is requested instead; if that fails too,
                // only a warning is logged.
                try { uidoc.RequestViewChange(view); } catch { Log.Warn("ViewRestore: vista non attivata (" + ex.Message + ")"); }
            }
            // This runs, and true is returned, even when neither activation path succeeded.
            Select(uidoc, markup);
            Log.Info("ViewRestore: " + markup.Id + " -> " + ViewName);
            return true;
        }

        /// <summary>Finds the working view or creates one, and orients it with the markup's saved
        /// camera.</summary>
        public static View3D Orient(Document doc, Markup markup, out string error)
        {
            error = null;
            if (doc == null) { error = "No active document."; return null; }
            if (markup == null) { error = "Select a markup first."; return null; }
            XYZ eye, forward, up;
            // A markup without a usable camera or fallback position fails before any transaction
            // starts.
            if (!Frame(markup, out eye, out forward, out up))
            { error = "This markup has no viewpoint saved, so there is nothing to show."; return null; }

            View3D view = null;
            try
            {
                using (Transaction t = new Transaction(doc, "RaldaLia - markup view"))
                {
                    t.Start();
                    // Reusing the named view means repeated restores share one view.
                    view = Find(doc) ?? Create(doc);
                    // Rolling back here leaves the document unchanged.
                    if (view == null) { t.RollBack(); error = "This model has no 3D view type, so a view cannot be created."; return null; }
                    // A locked view cannot be reoriented, and an active section box can clip the
                    // restored scene. A failure of either step is ignored and SetOrientation still
                    // runs.
                    try { if (view.IsLocked) view.Unlock(); } catch { }
                    try { if (view.IsSectionBoxActive) view.IsSectionBoxActive = false; } catch { }
                    // ViewOrientation3D takes the eye, up and forward in that order.
                    view.SetOrientation(new ViewOrientation3D(eye, up, forward));
                    try
                    {
                        Parameter box = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE);
                        // The parameter is cleared only when it exists and is writable. Failures
                        // are ignored.
                        if (box != null && !box.IsReadOnly) box.Set(0);
                    }
                    catch { }
                    t.Commit();
                }
            }
            catch (Exception ex) { Log.Error("ViewRestore.Orient/transaction", ex); error = ex.Message; return null; }
            return view;
        }

        /// <summary>The camera a markup was saved from. The eye and the aim come from the saved eye
        /// and target, and up is derived so that the view stays level.</summary>
        public static bool Frame(Markup m, out XYZ eye, out XYZ forward, out XYZ up)
        {
            eye = null; forward = null; up = null;
            CameraState cam = m.Camera;
            if (cam == null) return false;
            XYZ e = new XYZ(cam.Eye.X, cam.Eye.Y, cam.Eye.Z);
            XYZ fwd = new XYZ(cam.Target.X, cam.Target.Y, cam.Target.Z) - e;
            if (fwd.GetLength() < 1e-6)
            {
                // Degenerate target (equal to the eye): look at the markup's position from above and
                // in front instead.
                XYZ anchor = new XYZ(m.Position.X, m.Position.Y, m.Position.Z);
                // A position at the origin counts as unset, so the markup has nothing to show.
                if (anchor.GetLength() < 1e-9) return false;
                // This is a fixed offset in model units. An anchor at (10, 10, 0) gives an eye at
                // (4, 4, 5) looking along (6, 6, -5).
                e = anchor + new XYZ(-6, -6, 5);
                fwd = anchor - e;
            }
            forward = fwd.Normalize();
            // Up is built from world Z so the view stays level. A straight vertical aim uses Y
            // instead.
            XYZ right = forward.CrossProduct(XYZ.BasisZ);
            if (right.GetLength() < 1e-6) right = forward.CrossProduct(XYZ.BasisY);
            if (right.GetLength() < 1e-6) return false;
            right = right.Normalize();
            up = right.CrossProduct(forward).Normalize();
            eye = e;
            return true;
        }

        /// <summary>The working view, found by its name.</summary>
        private static View3D Find(Document doc)
        {
            try
            {
                // Class filter only, then the name test locally.
                foreach (View3D v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
                    if (v != null && !v.IsTemplate && string.Equals(SafeName(v), ViewName, StringComparison.OrdinalIgnoreCase))
                        return v;
            }
            catch (Exception ex) { Log.Warn("ViewRestore.Find: " + ex.Message); }
            return null;
        }

        /// <summary>Makes the working view as a perspective view of the model's first 3D view family
        /// type, with fine detail and shading with edges.</summary>
        private static View3D Create(Document doc)
        {
            try
            {
                ViewFamilyType type = null;
                foreach (ViewFamilyType t in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                    if (t.ViewFamily == ViewFamily.ThreeDimensional) { type = t; break; }
                if (type == null) return null;
                View3D v = View3D.CreatePerspective(doc, type.Id);
                if (v == null) return null;
                try { v.Name = ViewName; }
                catch
                {
                    // The name is already taken: add the time so it does not collide.
                    try { v.Name = "RaldaLia Avatar - Markup " + DateTime.Now.ToString("HHmmss"); }
                    catch { }
                }
                try { v.DetailLevel = ViewDetailLevel.Fine; } catch { }
                try { v.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }
                return v;
            }
            catch (Exception ex) { Log.Warn("ViewRestore.Create: " + ex.Message); return null; }
        }

        private static string SafeName(View3D v)
        {
            try { return v.Name ?? ""; } catch { return ""; }
        }

        private static void Select(UIDocument uidoc, Markup m)
        {
            try
            {
                ElementRef elementRef = m.Element;
                if (elementRef == null || elementRef.IsEmpty)
                {
                    // No saved element: clear the selection rather than keep whatever was selected
                    // before, which would look like the markup's.
                    uidoc.Selection.SetElementIds(new List<ElementId>());
                    return;
                }
                // The link id wins over the element id when one is set.
                long hostId = elementRef.LinkId != 0 ? elementRef.LinkId : elementRef.ElementId;
                if (hostId == 0 && !string.IsNullOrEmpty(elementRef.UniqueId))
                {
                    // No numeric id: look the element up by its unique id. No match means there is
                    // nothing to select, not an error.
                    Element byUniqueId = uidoc.Document.GetElement(elementRef.UniqueId);
                    if (byUniqueId != null) hostId = byUniqueId.Id.Value;
                }
                if (hostId == 0) return;
                ElementId id = new ElementId(hostId);
                // An id with no element in this document selects nothing and leaves the current
                // selection as it is.
                if (uidoc.Document.GetElement(id) == null) return;   // the id means nothing in this document
                uidoc.Selection.SetElementIds(new List<ElementId> { id });
            }
            catch (Exception ex) { Log.Warn("ViewRestore.Select: " + ex.Message); }
        }
    }
}
