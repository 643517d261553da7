/*
 * Tests the tileset opener against projects laid out on disk. It reads the other EDS tilesets of a
 * project, and migrates an out-of-date measurement database only when the upgrade dialog is
 * accepted or the opener is silent. It reads mineralogy data, which is cancelled on a declined
 * upgrade, and deletes a file with retry prompts. TileSet builds each tileset's data folder from
 * the project path, with a database, an x-ray file and a BSE pyramid. Dialog answers come from a
 * background task that must start before the call that shows the dialog, since the test blocks on
 * that call through Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autofac;
using Microsoft.EntityFrameworkCore;
using NanoMineralModel.Measurements.Maps;
using QemScan.SampleMeasurement;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Xunit;

namespace NanoAppLib.Tests
{
    public class OpenerTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container = TestData.Container();
        private readonly TestMessages _messages = new TestMessages();
        private readonly string _project;

        /// <summary>
        /// Only the path matters: MapsDataSource.GetDataFolder derives each tileset's data folder
        /// from it and the layer's guid.
        /// </summary>
        public OpenerTests()
        {
            _project = Path.Combine(_temp.Path, "Project.maps");
        }

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        /// <summary>A tileset of the project; an older one has the schema version of a database made before versions were kept, lacks a table, and has no thumbnail.</summary>
        private TileLayer TileSet(string name, bool older = false, bool classified = true)
        {
            var layer = new TileLayer(Guid.NewGuid(), name);
            var folder = MapsDataSource.GetDataFolder(_project, layer.Guid.ToString(), null);
            Directory.CreateDirectory(folder);
            var factory = _container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForEmptyMeasurementDb(folder, null);
            // A 4×4 PNG as the stored thumbnail; the large thumbnail of a tileset with metadata is
            // expected to come back 4 pixels wide.
            var thumbnail = new MemoryStream();
            using (var image = new Bitmap(4, 4))
            {
                image.Save(thumbnail, ImageFormat.Png);
            }
            using (var db = factory.Connect())
            {
                var recipe = new Recipe { Id = Guid.NewGuid(), Name = "Sulphides" };
                db.RecipesList.Add(recipe);
                // A classified tileset gets a modification time, a recipe and a stitched state. An
                // unclassified one gets none of these and sets IsUnStitched, which the display
                // name later shows as Unclassified, Recipe:Unclassified and Not Stitched. The
                // 300-micron horizontal extent is what the opener reports as Width.
                db.TileSets.Add(new TileSet { Id = layer.Guid, LastModified = classified ? new DateTime(2026, 1, 2) : (DateTime?)null, ClassifiedRecipeId = classified ? new RecipeId(recipe.Id) : null, IsUnStitched = !classified,
                    TotalHorizontalMicrons = 300, TotalVerticalMicrons = 200, Metadata = older ? null : new TileSetMetadata { Thumbnail = thumbnail.ToArray() } });
                db.TileSetIdLookup.Add(new TileSetIdLookup { ExternalId = layer.Guid, TileSet_Id = layer.Guid });
                db.SaveChanges();
                // The older form is made after SaveChanges, so the rows are first written with the
                // current schema. Setting SQLite's user_version to 0 and dropping
                // RegionsOfInterest then leaves a database the opener must migrate.
                if (older)
                {
                    ((DbContext)db).Database.ExecuteSqlRaw("PRAGMA user_version = 0; DROP TABLE RegionsOfInterest");
                }
            }
            // The XrayIO used by Opener opens this file and counts its one non-empty line as one
            // spectrum.
            File.WriteAllLines(Path.Combine(folder, DbConnectionExtensions.XrayFileName), new[] { "1 2 3" });
            // Every tileset also gets a 4×4 BSE pyramid, which the older tileset, lacking stored
            // metadata, falls back on for its large thumbnail.
            TempFolder.WritePyramid(NanoMineralModel.Classification.Pyramids.BsePyramid.PyramidDirectory(folder, "m1"), new Size(4, 4), 1, new Rectangle(0, 0, 4, 4));
            return layer;
        }

        /// <summary>
        /// Each call builds a new opener whose other dependencies are null and whose x-ray files
        /// open through a fresh XrayIO. The tests rely on a silent opener migrating without showing
        /// the dialog, since no answer task is started for its call.
        /// </summary>
        private TileSetOpenerFactory Opener(bool silent) => new TileSetOpenerFactory(null, () => new XrayIO(), null, _messages, silent);

        /// <summary>Answers the upgrade dialog when it opens.</summary>
        private static void AnswerUpgradeDialog(DialogResult answer) => Task.Run(() =>
        {
            // Polls every 20 ms for the form by its title; if it never opens, the task keeps
            // polling, as nothing waits on it.
            Form dialog;
            while ((dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "Upgrade required")) == null)
            {
                Thread.Sleep(20);
            }
            // Invoke runs the assignment on the dialog's own UI thread, as Windows Forms controls
            // require; setting DialogResult on a modal form closes it and hands that answer to the
            // code that showed it.
            dialog.Invoke((Action)(() => dialog.DialogResult = answer));
        });

        [Fact]
        public void ReadEdsLayers_MigratesAndReadsTheOtherTilesets_OrNothingWhenTheUserDeclines()
        {
            var loaded = TileSet("Loaded");
            var current = TileSet("Current");
            var older = TileSet("Older", older: true, classified: false);
            // The Loaded tileset is the one already open through this data source, so the opener
            // should leave it out of the other layers.
            var loadedSource = new MapsDataSource(_project, loaded.Guid, _container.Resolve<IXRayDbContextFactoryFactory>());
            var olderFile = Path.Combine(MapsDataSource.GetDataFolder(_project, older.Guid.ToString(), null), XRayDbContextFactory.DatabaseFileName);
            // Snapshot of the older database, to prove that declining the upgrade writes nothing
            // to it.
            var before = File.ReadAllBytes(olderFile);

            // Started before the call, because Result blocks this thread until the dialog is
            // answered.
            AnswerUpgradeDialog(DialogResult.No);
            // Declining gives null rather than a partial result.
            Assert.Null(Opener(false).ReadEdsLayersAndMigrate(_project, new List<TileLayer> { loaded, current, older }, loadedSource).Result);
            Assert.Equal(before, File.ReadAllBytes(olderFile));

            // The silent opener migrates the older tileset without asking.
            var result = Opener(true).ReadEdsLayersAndMigrate(_project, new List<TileLayer> { loaded, current, older }, loadedSource).Result;
            Assert.True(result.LoadingCurrentProject);
            var infos = result.ExistingEdsLayers.OrderBy(i => i.MapsTileLayer.FriendlyName).ToList();
            // Ordering by friendly name makes the comparison independent of the order the opener
            // returns; Loaded is absent.
            Assert.Equal(new[] { current, older }, infos.Select(i => i.MapsTileLayer));
            // The display name is four lines joined with \n: name, classification state, recipe
            // and stitching.
            Assert.Equal("Current\nClassified: " + new DateTime(2026, 1, 2) + "\nRecipe:Sulphides\nStitched", infos[0].FriendlyDisplayName);
            Assert.Equal("Older\nUnclassified\nRecipe:Unclassified\nNot Stitched", infos[1].FriendlyDisplayName);
            // Width is the 300-micron total horizontal extent, and the small thumbnail is 100 wide
            // for both tilesets.
            Assert.True(infos.All(i => i.XraysAvailable && i.Width == 300 && i.ThumbnailImage.Width == 100));
            Assert.Equal((4, 1024), (infos[0].ThumbnailImageLarge.Width, infos[1].ThumbnailImageLarge.Width)); // metadata, else the BSE overview tile
        }

        [Fact]
        public void ReadMapsMineralogyData_IsCancelledOnlyWhenTheUserDeclines()
        {
            // Classified by default, but still given the older schema, so reading it needs the
            // upgrade.
            var older = TileSet("Older", older: true);
            var source = new TestDataSource(MapsDataSource.GetDataFolder(_project, older.Guid.ToString(), null), older.Guid);
            AnswerUpgradeDialog(DialogResult.No);
            // A declined upgrade ends in a cancelled result; the same tileset is then read again
            // with Yes, and this time the migration runs.
            Assert.True(Opener(false).ReadAndMigrationMapsMineralogyData(source).Result.Cancelled);
            AnswerUpgradeDialog(DialogResult.Yes);
            Assert.False(Opener(false).ReadAndMigrationMapsMineralogyData(source).Result.Cancelled);
            // The calls collect over both reads, with one busy message and its closing in all, so
            // the declined read showed neither.
            Assert.Equal(new[] { "busy", "close" }, _messages.Calls);
            using (var db = _container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForMeasurementDb(source.DataFolder).Connect(DbConnectMode.ReadOnly))
            {
                // Querying RegionsOfInterest works after the migration, so the dropped table was
                // recreated, and it holds no rows.
                Assert.Empty(db.RegionsOfInterest);
            }
        }

        [Fact]
        public void DeleteFile_AsksToRetryWhileDeletionFails()  // a folder cannot be deleted as a file
        {
            var file = Path.Combine(_temp.Path, "file.txt");
            File.WriteAllText(file, "x");
            // A plain file is deleted on the first try, without any prompt.
            Assert.True(FileDeletionFactory.DeleteFile(file, new FileSystem(), _messages));
            Assert.False(File.Exists(file));

            // Each failed attempt asks through _messages.Answer, which takes the next queued
            // answer: Retry, then Cancel. A third prompt would find the queue empty, and Dequeue
            // would throw.
            var answers = new Queue<DialogResult>(new[] { DialogResult.Retry, DialogResult.Cancel });
            _messages.Answer = answers.Dequeue;
            // The temp folder cannot be deleted as a file. The first attempt fails, Retry tries
            // again and fails, and Cancel ends with false after two messages.
            Assert.False(FileDeletionFactory.DeleteFile(_temp.Path, new FileSystem(), _messages));
            Assert.Equal(new[] { "message", "message" }, _messages.Calls);
        }
    }
}
