/*
 * Tests storing through MoDb's tables: adding, updating, removing and querying media files, and
 * keys of each kind. The key cases are composite, text, auto-numbered, set by hand, and with
 * numbering turned off. Validation rejects a whole save when any item breaks a Required or
 * StringLength rule.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MediaManager.Model;
using Xunit;

namespace MediaManager.EF.Tests
{
    public class MoDbStoreTests : AppDataFolderTest
    {
        [Fact]
        public async Task MediaFilesAreStoredUpdatedRemovedAndQueried()
        {
            await InitializeDatabase();
            var collection = new Collection { DeviceId = "PC", Name = "Local" };
            var session = new Session { Name = "Radio", StartTimeTicks = 10 };
            var first = new MediaFile { Path = "a.mp3", Genre = "Jazz", Flags = FlagTypes.Audio, AutoloadResultRating = 0.5, IsReviewed = true };
            var second = new MediaFile { Path = "b.mp4", Genre = "Rock", Flags = FlagTypes.Video };
            using (var db = new MoDb())
            {
                db.Collections.AddRange(new[] { collection });
                db.Sessions.AddRange(new[] { session });
                // Saved first so their generated Ids can be copied into the files' CollectionId
                // and SessionId.
                db.SaveChanges();
                first.CollectionId = second.CollectionId = collection.Id;
                first.SessionId = session.Id;
                db.MediaFiles.AddRange(new[] { first, second });
                // HasChanges is true while additions are pending and false once they are saved.
                Assert.True(db.MediaFiles.HasChanges);
                await db.SaveChangesAsync();
                Assert.False(db.MediaFiles.HasChanges);
                // In a new database, numbering starts at 1 and follows AddRange order, and the
                // saved objects get their Ids written back.
                Assert.Equal((1, 1, 1, 2), (collection.Id, session.Id, first.Id, second.Id));

                first.Year = 1999;
                db.MediaFiles.UpdateRange(new[] { first });
                db.MediaFiles.RemoveRange(new[] { second });
                // The removal is not saved yet, but the query already leaves the file out.
                Assert.Empty(await db.MediaFiles.WhereAsync(f => f.Path == second.Path));
                db.SaveChanges();
            }
            using (var db = new MoDb())
            {
                MediaFile stored = db.MediaFiles.FirstOrDefault(f => f.Path == first.Path);
                // Two queries for the same row return the same object within one MoDb.
                Assert.Same(stored, db.MediaFiles.FirstOrDefault(f => f.Year > 1990));
                Assert.Equal((1999, "Jazz", FlagTypes.Audio, 0.5, true), (stored.Year, stored.Genre, stored.Flags, stored.AutoloadResultRating, stored.IsReviewed));
                Assert.Equal((collection.Id, session.Id), (stored.CollectionId, stored.SessionId));
                // One file remains, and no genre starts with R because the Rock file was removed.
                Assert.Equal(1, db.MediaFiles.Count());
                Assert.Equal(1, await db.MediaFiles.CountAsync(f => f.Id == first.Id));
                Assert.Equal(0, db.MediaFiles.Count(f => f.Genre.StartsWith("R")));
                Assert.Equal("Radio", (await db.Sessions.FirstOrDefaultAsync(s => s.Name == session.Name)).Name);
                // After an object with a stored key is attached, loading returns that same object
                // instead of a new one.
                db.Collections.AttachRange(new[] { collection });
                Assert.Same(collection, (await db.Collections.ToListAsync()).Single());
            }
        }

        [Fact]
        public async Task KeysOfEveryKindStoreTheirItems()
        {
            // Covers Album's composite key, Artist's text key, auto-numbering for ACStreamStorage,
            // and a hand-set Collection Id beside an auto-numbered one. It also covers a VideoInfo
            // with no matching MediaFile and InhibitAutoIncrement on OtherFiles.
            await InitializeDatabase();
            var blueOfA = new Album { Name = "Blue", Artist = "A" };
            var blueOfB = new Album { Name = "Blue", Artist = "B" };
            var stream = new ACStreamStorage { StreamId = Guid.NewGuid() };
            var numbered = new Collection { Id = 5, DeviceId = "PC" };
            var unnumbered = new Collection { DeviceId = "PC" };
            using (var db = new MoDb())
            {
                db.Albums.AddRange(new[] { blueOfA, blueOfB });
                db.Artists.AddRange(new[] { new Artist { Name = "A", ExpirationTimeTicks = 5 } });
                db.ACStreamStorages.AddRange(new[] { stream });
                // Added before the hand-numbered collection; both rows are stored, one with the
                // written-back Id and one with 5.
                db.Collections.AddRange(new[] { unnumbered, numbered });
                db.VideoInfos.AddRange(new[] { new VideoInfo { MediaFileId = 7, Subtitles = "en" } });
                // Turns numbering off for this table, so the OtherFile keeps Id 0, as checked
                // below.
                db.OtherFiles.InhibitAutoIncrement = true;
                db.OtherFiles.AddRange(new[] { new OtherFile { Path = "x.txt" } });
                db.SaveChanges();
                Assert.Equal((1, 5), (stream.Id, numbered.Id));

                blueOfB.Uid = "u";
                // The update and the removal match on both key parts, so only Blue by A goes,
                // although both albums share the name.
                db.Albums.UpdateRange(new[] { blueOfB });
                db.Albums.RemoveRange(new[] { blueOfA });
                db.SaveChanges();
            }
            using (var db = new MoDb())
            {
                Album album = db.Albums.ToList().Single();
                Assert.Equal(("Blue", "B", "u"), (album.Name, album.Artist, album.Uid));
                Assert.Equal(5, db.Artists.FirstOrDefault(a => a.Name == blueOfA.Artist).ExpirationTimeTicks);
                Assert.Equal(stream.StreamId, db.ACStreamStorages.ToList().Single().StreamId);
                Assert.Equal(new[] { unnumbered.Id, 5 }.OrderBy(id => id), db.Collections.ToList().Select(c => c.Id).OrderBy(id => id));
                Assert.Equal("en", db.VideoInfos.ToList().Single(v => v.MediaFileId == 7).Subtitles);
                Assert.Equal(0, db.OtherFiles.ToList().Single().Id);
            }
        }

        [Fact]
        public async Task InvalidItemsStopTheirSave()
        {
            await InitializeDatabase();
            var file = new MediaFile { Path = "a.mp3" };
            using (var db = new MoDb())
            {
                // The valid b.mp3 and the file with no Path go into one save, so the failure keeps
                // both out.
                db.MediaFiles.AddRange(new[] { new MediaFile { Path = "b.mp3" }, new MediaFile() });
                Assert.Equal("The Path value cannot be null", Assert.Throws<DbEntityValidationException>(() => db.SaveChanges()).Message);
            }
            using (var db = new MoDb())
            {
                // 257 characters exceeds Name's StringLength of 256, so Jazz is not stored either.
                db.Genres.AddRange(new[] { new Genre { Name = "Jazz" }, new Genre { Name = new string('x', 257) } });
                Assert.Throws<DbEntityValidationException>(() => db.SaveChanges());
            }
            using (var db = new MoDb())
            {
                db.MediaFiles.AddRange(new[] { file });
                db.SaveChanges();
                // Updates are validated too, so the stored path stays a.mp3.
                file.Path = null;
                db.MediaFiles.UpdateRange(new[] { file });
                Assert.Throws<DbEntityValidationException>(() => db.SaveChanges());
            }
            using (var db = new MoDb())
            {
                // Only a.mp3 from the third block survives, and no genre is stored at all.
                Assert.Equal("a.mp3", db.MediaFiles.ToList().Single().Path);
                Assert.Equal(0, db.Genres.Count());
            }
        }
    }
}
