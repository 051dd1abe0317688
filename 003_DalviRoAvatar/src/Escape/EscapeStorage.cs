/*
 * Persists an EscapeStore inside the Revit document through Extensible Storage. Save serialises
 * the store to JSON, cuts it into chunks and writes them as a string array on an entity attached
 * to a DataStorage element. Load finds that element, joins the chunks and hands the text to the
 * store's parser. Both go through FindHolder, so the first DataStorage carrying a valid entity of
 * the schema is the one that is read and overwritten. Load needs no transaction, while Save needs
 * a writable document and opens its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// Reads and writes the escape data of a project through an Extensible Storage schema, kept
    /// in a DataStorage holder beside the model.
    /// </summary>
    internal static class EscapeStorage
    {
        /// <summary>
        /// Identifies the schema both for lookup and for creation; Load and FindHolder only find
        /// data that was stored under this exact value.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("3C7E51A9-6D24-4B88-AF10-2E9D5C4B7361");
        private const string SchemaName = "RaldaLiaAvatarEscape";
        private const string FieldName = "EscapeJson";
        private const string VendorId = "SYVONOR";

        /// <summary>
        /// Maximum number of characters in one array element. A 40000-character JSON text becomes
        /// three chunks of 16384, 16384 and 7232 characters.
        /// </summary>
        private const int ChunkSize = 16384;

        private const string HolderName = "Syvonor Avatar - Escape";

        /// <summary>
        /// Reuses a schema already registered under SchemaGuid, so the builder settings below only
        /// take effect the first time. Public read and write access lets any add-in read or change
        /// the field.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName(SchemaName);
            sb.SetVendorId(VendorId);
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.SetDocumentation("Syvonor - Avatar escape routes and simulation history (JSON).");

            sb.AddArrayField(FieldName, typeof(String))
              .SetDocumentation("Escape document as JSON, split into chunks.");

            return sb.Finish();
        }

        /// <summary>
        /// Returns null when the schema is not registered, when no DataStorage carries a valid
        /// entity of it, or when the collector throws, in which case the error is logged.
        /// </summary>
        private static DataStorage FindHolder(Document doc)
        {
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;

                FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(DataStorage));
                foreach (DataStorage ds in col.Cast<DataStorage>())
                {
                    Entity e = ds.GetEntity(schema);
                    if (e != null && e.IsValid()) return ds;
                }
            }
            catch (Exception ex) { Log.Warn("EscapeStorage.FindHolder: " + ex.Message); }
            return null;
        }

        /// <summary>Loads the store of the open model. Always returns a usable (possibly empty) store.</summary>
        public static EscapeStore Load(Document doc)
        {
            // Model and project names are set before reading, so the returned store carries them
            // even when nothing was saved or the read fails.
            EscapeStore store = new EscapeStore();
            if (doc == null) return store;

            store.ModelName = SafeTitle(doc);
            store.ProjectName = SafeProjectName(doc);

            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return store;

                DataStorage ds = FindHolder(doc);
                if (ds == null) return store;

                Entity e = ds.GetEntity(schema);
                if (e == null || !e.IsValid()) return store;

                IList<String> chunks = e.Get<IList<String>>(FieldName);
                if (chunks == null || chunks.Count == 0) return store;

                // Rebuilds the text by joining the chunks in array order, which is the order Save
                // wrote them in.
                string json = String.Concat(chunks);
                if (String.IsNullOrEmpty(json)) return store;

                EscapeStore.LoadResult res = store.LoadJson(json);
                if (!res.Ok)
                {
                    Log.Warn("EscapeStorage: lettura fallita (" + res.Error + ")");
                    // A fresh store is returned because LoadJson may already have cleared and
                    // partly refilled this one before it failed.
                    return new EscapeStore { ModelName = SafeTitle(doc), ProjectName = SafeProjectName(doc) };
                }

                Log.Info("EscapeStorage: lette " + res.RoutesLoaded + " route e " + res.SimulationsLoaded + " simulazioni dal modello");
            }
            catch (Exception ex) { Log.Warn("EscapeStorage.Load: " + ex.Message); }

            return store;
        }

        public static bool Save(Document doc, EscapeStore store)
        {
            if (doc == null || store == null) return false;
            // A read-only document cannot be modified, so Save returns false without touching it.
            if (doc.IsReadOnly)
            {
                Log.Warn("EscapeStorage.Save: documento in sola lettura");
                return false;
            }

            try
            {
                string json = store.ToJson();

                List<string> chunks = new List<string>();
                for (int i = 0; i < json.Length; i += ChunkSize)
                    chunks.Add(json.Substring(i, Math.Min(ChunkSize, json.Length - i)));
                // Keeps the stored array non-empty even for an empty string. Load then gets an
                // empty join and returns an empty store.
                if (chunks.Count == 0) chunks.Add(String.Empty);

                using (Transaction t = new Transaction(doc, "Syvonor - save escape data"))
                {
                    t.Start();

                    // The schema and the holder are resolved inside the transaction, because
                    // creating the DataStorage changes the document.
                    Schema schema = GetOrCreateSchema();
                    DataStorage ds = FindHolder(doc);
                    if (ds == null)
                    {
                        ds = DataStorage.Create(doc);
                        // A failure to set the name is ignored. The holder is still usable because
                        // FindHolder locates it by its entity, not by its name.
                        try { ds.Name = HolderName; } catch { }
                    }

                    Entity entity = new Entity(schema);
                    entity.Set<IList<String>>(FieldName, chunks);
                    // Replaces any earlier entity of this schema on the holder, so each save
                    // overwrites the whole stored document.
                    ds.SetEntity(entity);

                    t.Commit();
                }

                Log.Info("EscapeStorage: salvate " + store.Routes.Count + " route e " + store.Simulations.Count
                         + " simulazioni (" + json.Length + " caratteri in " + chunks.Count + " pezzi)");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false. If the failure happens inside the
                // transaction, the using block disposes it uncommitted and its changes are rolled
                // back.
                Log.Error("EscapeStorage.Save", ex);
                return false;
            }
        }

        private static string SafeTitle(Document doc)
        {
            // Returns an empty string when the title is null or reading it throws; SafeProjectName
            // does the same for the project information name.
            try { return doc.Title ?? ""; } catch { return ""; }
        }

        private static string SafeProjectName(Document doc)
        {
            try { return doc.ProjectInformation?.Name ?? ""; } catch { return ""; }
        }
    }
}
