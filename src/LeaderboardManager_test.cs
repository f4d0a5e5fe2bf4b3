/*
 * Tests LeaderboardManager against a fake HTTP layer, checking how it fetches friend and world
 * leaderboards, merges in local scores and uploads new high scores. SetUp makes HTTPRequestHandler
 * build TestingWWW objects and creates the local user "-userId0-", a friend manager and a follow
 * manager for the manager under test. Each test calls the manager, takes the newest request from
 * HTTPRequestHandler.latestWww and latestParameters, writes a canned JSON reply into it, sets
 * isDone, and calls Poll so the manager reads the reply. For a new score, the manager first
 * requests "getfollowingleaderboard" for the board and, once that reply is read, sends
 * "sethighscore" with the users the score passed. In these fixtures a lower score ranks higher.
 * Retries depend on the manager's timeOfLastRequest and each task's latestRetry, which tests move
 * a year into the past to force them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Drasania.Net;
using SharpUnit;

public class LeaderboardManager_Test : TestCase {
        /// <summary>
        /// The LeaderboardManager under test. The verbatim identifier lets the field be called
        /// this.
        /// </summary>
        private LeaderboardManager @this;
        /// <summary>
        /// The fake request a test is currently answering. It is reassigned from
        /// HTTPRequestHandler.latestWww after each step that may have sent a new request.
        /// </summary>
        private TestingWWW www;

        /// <summary>
        /// The local player. Its ids "-userId0-" and "-fbId0-" are the ones the fixtures use to
        /// place the local user inside a leaderboard.
        /// </summary>
        private User user;
        /// <summary>
        /// Five friends, userId1..userId5, with scores 5000, 8000, 2000, 3000 and 3000, and no
        /// entry for the local user. A new score passes every friend whose score is strictly
        /// higher: 3000 passes userId1 and userId2 but not the tied userId4 and userId5.
        /// </summary>
        private string friendLeaderboardResponse = "{ \"highscores\": [" + 
                "{ \"facebookId\":\"-fbId1-\"  , \"userId\":\"-userId1-\", \"score\": 5000 }" + 
                "{ \"facebookId\":\"-fbId2-\" , \"userId\":\"-userId2-\", \"score\":8000 }" + 
                "{ \"facebookId\":\"-fbId3-\" , \"userId\":\"-userId3-\", \"score\":2000 }" + 
                "{ \"facebookId\":\"-fbId4-\" , \"userId\":\"-userId4-\", \"score\":3000 }" + 
                "{ \"facebookId\":\"-fbId5-\" , \"userId\":\"-userId5-\", \"score\":3000 }" + 
                "] , \"result\": \"SUCCESS\" }";
        /// <summary>
        /// Same as friendLeaderboardResponse plus the local user at 4000. A new score then passes
        /// only friends between the new score and 4000: 2500 passes userId4 and userId5 (3000),
        /// while userId1 and userId2 were already behind 4000.
        /// </summary>
        private string friendLeaderboardResponseWithMe = "{ \"highscores\": [" + 
                "{ \"facebookId\":\"-fbId0-\"  , \"userId\":\"-userId0-\", \"score\": 4000 }" + 
                "{ \"facebookId\":\"-fbId1-\"  , \"userId\":\"-userId1-\", \"score\": 5000 }" + 
                "{ \"facebookId\":\"-fbId2-\" , \"userId\":\"-userId2-\", \"score\":8000 }" + 
                "{ \"facebookId\":\"-fbId3-\" , \"userId\":\"-userId3-\", \"score\":2000 }" + 
                "{ \"facebookId\":\"-fbId4-\" , \"userId\":\"-userId4-\", \"score\":3000 }" + 
                "{ \"facebookId\":\"-fbId5-\" , \"userId\":\"-userId5-\", \"score\":3000 }" + 
                "] , \"result\": \"SUCCESS\" }";
        /// <summary>
        /// A successful friend leaderboard reply with no entries. TestProcessEmptyLeaderboard uses
        /// it to check an upload that passes nobody.
        /// </summary>
        private string emptyFriendLeaderboardResponse = "{ \"highscores\": [] , \"result\": \"SUCCESS\" }";
        /// <summary>
        /// A reply whose result is FAILED, which TestFetchFriendLeaderboardFail expects to reach
        /// onFail as ResponseStatus.FAILED.
        /// </summary>
        private string failedResponse = "{ \"result\" : \"FAILED\" , \"errorMessage\" : \"-errorMessage-\"  }";
        /// <summary>
        /// Answering a pending sethighscore with this reply lets the manager finish that score.
        /// TestUploadWorseScore shows both queues empty afterwards.
        /// </summary>
        private string successResponse = "{ \"invalid\" : false,  \"result\" : \"SUCCESS\" , \"errorMessage\" : \"\"  }";
        /// <summary>
        /// A successful reply that also carries an uploadUrl. WorthlessTest answers requests with
        /// it before answering the requests that follow with successResponse.
        /// </summary>
        private string uploadUrlResponse = "{ \"uploadUrl\" : \"-url-\", \"invalid\" : false, \"result\" : \"SUCCESS\" , \"errorMessage\" : \"\" }";

        /// <summary>
        /// The paging tests assume each world leaderboard page holds this many entries, both when
        /// building pages and when counting them.
        /// </summary>
        private int worldPageSize = 20;
        /// <summary>
        /// An empty world leaderboard page. It has no nextPageCursor and is used to check that the
        /// local score alone fills the page.
        /// </summary>
        private string emptyWorldLeaderboardResponse = "{ \"highscores\": [] , \"result\": \"SUCCESS\" }";

        // Helper method to get a real blob file path. More useful until we have overloaded the path functions to
        // return something from a mock file system.
        public string blobFilePath {
            // Each read creates a new temporary file, so every AddScore call that uses this
            // property gets its own blob file. TearDown deletes the ones still listed in
            // localScores.
            get { return Paths.CreateTempFile(); }
        }

        public override void SetUp()
        {
            // Set before any manager is created, so every request made during the test is a
            // TestingWWW that the test can reach through HTTPRequestHandler.latestWww.
            HTTPRequestHandler.SetWWWType(typeof(TestingWWW));
               
            // A FacebookUser whose user id and Facebook id match the "-userId0-" and "-fbId0-"
            // entries used in friendLeaderboardResponseWithMe and CreateWorldLeaderboardPage.
            user = new FacebookUser("-userId0-", "-password-", "-username-", "-name-", 
                                    new FacebookCredentials("-fbId0-","-fbId0-", "-accessToken-", "-name-"));
            FacebookFriendManager friendManager = new FacebookFriendManager(user, null);
            // The helper from FacebookFriendManager_Test is applied before this friend manager is
            // handed to the leaderboard manager.
            FacebookFriendManager_Test.CompleteUpdate(friendManager);

            // Built with null local scores. TestConstructWithLocalScores builds its own manager
            // from a filled LocalScores instead.
            this.@this = new LeaderboardManager("-game-", "-version-", "-platform-", "-protocolVersion-", user, null);
            // These are assigned after construction, replacing whatever the constructor set up, so
            // the tests use these managers.
            this.@this.facebookFriendManager = friendManager;
            this.@this.followManager = new FollowManager("dont_save");
        }
        
        public override void TearDown() {
            // Some of the local scores may not have been added if a request happened to succeed during
            // the course of a test. This makes sure they're removed.
            foreach(LocalScores.Score s in @this.localScores) {
                // Scores added with a null blob path, as in the paging tests, fail this check:
                // File.Exists returns false for null, so no delete is attempted.
                if(System.IO.File.Exists(s.blobFilePath)) {
                    s.DeleteBlobFile();
                }
            }
            
            this.@this = null;
            user = null;
            // Restores the real HTTP type, so code that runs after this test case makes real
            // requests again.
            HTTPRequestHandler.SetWWWType(typeof(RealWWW));
        }
        
        [UnitTest]
        public void TestConstructWithLocalScores() {
            // Five local scores across four boards. Two of them, 5000 and 1000, share boardId1.
            LocalScores inScores = new LocalScores();
            inScores.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, null, 5000, null, null, null);
            inScores.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, null, 1000, null, null, null);
            inScores.AddScore(new string[] { "-boardId2-" }, new string[] { "-boardName2-" }, null, 2000, null, null, null);
            inScores.AddScore(new string[] { "-boardId3-" }, new string[] { "-boardName3-" }, null, 3000, null, null, null);
            inScores.AddScore(new string[] { "-boardId4-" }, new string[] { "-boardName4-" }, null, 4000, null, null, null);
            
            // This manager is built from inScores and has no friend or follow manager assigned
            // after construction.
            this.@this = new LeaderboardManager("-game-", "-version-", "-platform-", "-protocolVersion-", user, inScores);
            
            // Get is read before any reply is answered, so the result comes only from local data.
            Leaderboard leaderboard = this.@this.FetchFriendLeaderboard("-boardId1-").Get();
            // One entry, although boardId1 holds two local scores: the local user appears once on
            // the friend leaderboard.
            Assert.Equal(1, leaderboard.Count);
        }
                
        [UnitTest]
        public void TestFetchFriendLeaderboard() {
            bool reqPerformed = false;
            LeaderboardManager.CachedLeaderboard cachedLeaderboard = this.@this.FetchFriendLeaderboard("-boardId1-");
            cachedLeaderboard.onUpdate = delegate(Leaderboard leaderboard) {
                reqPerformed = true;
                // Five friends from the reply plus the local 1000 score added below give 6
                // entries.
                Assert.Equal(6, leaderboard.Count);
            };
            
            // Before the reply is read, the cached leaderboard is empty because this manager
            // started without local scores.
            Assert.Equal(0, cachedLeaderboard.Get().Count);
            
            // Captured before AddScore, because AddScore sends its own request and replaces
            // latestWww.
            www = HTTPRequestHandler.latestWww as TestingWWW;
            www.text = friendLeaderboardResponse;
            www.isDone = true;

            // Needs to schedule another request if possible
            this.@this.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, null, 1000, null, null, null);
            
            // Polling the cached leaderboard reads the friend reply and fires onUpdate.
            cachedLeaderboard.Poll();
            
            // Fetching the same board again returns cached contents that already hold the 6
            // entries, with no new reply answered.
            cachedLeaderboard = this.@this.FetchFriendLeaderboard("-boardId1-");
            
            Assert.Equal(6, cachedLeaderboard.Get().Count);
            Assert.True(reqPerformed);
        }
        
        [UnitTest]
        public void TestFetchFriendLeaderboardFail() {
            bool reqPerformed = false;
            LeaderboardManager.CachedLeaderboard cachedLeaderboard = this.@this.FetchFriendLeaderboard("-boardId1-");
            cachedLeaderboard.onFail = delegate(ResponseStatus status) {
                reqPerformed = true;
                Assert.True(status == ResponseStatus.FAILED);
            };
            
            // The fetch request made by FetchFriendLeaderboard is answered with a FAILED result.
            www = HTTPRequestHandler.latestWww as TestingWWW;
            www.text = failedResponse;
            www.isDone = true;
            
            // onFail runs during this Poll, which sets reqPerformed.
            cachedLeaderboard.Poll();
            
            Assert.True(reqPerformed);
        }

        [UnitTest]
        public void TestAddNewScore() {
            this.@this.AddScore(
                new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 9000, null, new string[] { "-userid3-"}, null );

            // Needs to schedule another request
            Assert.Equal(1, this.@this.processQueueSize);
			// The first request for a new score fetches the following leaderboard for one board,
			// and sends boardId as a single string, while sethighscore later sends it as an array.
			www = HTTPRequestHandler.latestWww as TestingWWW;
            Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "getfollowingleaderboard", parameters, new Dictionary<string, System.Object>()
                                              {
                { "boardId", "-boardId-" },
			}, false);
        }
        
        [UnitTest]
        public void TestProcessWorstScore() {
			// 9000 is worse than every friend in friendLeaderboardResponse (the highest is 8000),
			// so it passes nobody.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 9000, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = friendLeaderboardResponse;
			www.isDone = true;

            // The manager's own Poll reads the leaderboard reply and, because the score is new,
            // sends sethighscore.
            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            // A score that passes nobody is sent with passedUserIds null, not an empty list.
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 9000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", null }}, false);
        }
        
        [UnitTest]
        public void TestProcessBetterScoreWithMeInLeaderboard() {
			// With the local user already at 4000, 2500 passes only userId4 and userId5 (3000).
			// userId3 at 2000 stays ahead, and userId1 and userId2 were already passed.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 2500, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = friendLeaderboardResponseWithMe;
			www.isDone = true;

            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId4-", "-userId5-" } }}, false);
        }

        [UnitTest]
        public void TestProcessBetterScoreWithMeInLeaderboardButPassedNone() {
			// No friend scores between 3500 and the stored 4000, so the upload still happens but
			// with passedUserIds null.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 3500, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = friendLeaderboardResponseWithMe;
			www.isDone = true;

            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", null }}, false);
        }

        [UnitTest]
        public void TestProcessWorseScoreWithMeInLeaderboard() {
			// 4500 is worse than the local user's 4000 already on the server leaderboard.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 4500, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			www.text = friendLeaderboardResponseWithMe;
			www.isDone = true;

            this.@this.Poll();

            // Because the server already holds a better score, the reply is consumed without
            // sending sethighscore.
            Assert.True(www == HTTPRequestHandler.latestWww, "No new request should have been made, since the score is worse than what's already in the leaderboard'");
        }
        
        [UnitTest]
        public void TestProcessBestScore() {
			// A score of 1 is below every friend, so all five are passed, listed in the order the
			// reply gave them.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 1, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = friendLeaderboardResponse;
			www.isDone = true;

            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 1 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId1-", "-userId2-", "-userId3-", "-userId4-", "-userId5-" } }}, false);
        }
        
        [UnitTest]
        public void TestProcessNextWorstScore() {
			// 7000 beats only userId2's 8000, so the passed list has one id.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 7000, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = friendLeaderboardResponse;
			www.isDone = true;

            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 7000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId2-" } }}, false);
        }
        
        [UnitTest]
        public void TestProcessTiedScore() {
			// 3000 passes userId1 (5000) and userId2 (8000). Friends tied at 3000 are not counted
			// as passed.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = friendLeaderboardResponse;
			www.isDone = true;

            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 3000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId1-", "-userId2-" } }}, false);
        }
        
        [UnitTest]
        public void TestProcessEmptyLeaderboard() {
			// With no friend entries there is nobody to pass, yet the score is still uploaded with
			// passedUserIds null.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
			www.text = emptyFriendLeaderboardResponse;
			www.isDone = true;

            this.@this.Poll();

            Assert.False(www == HTTPRequestHandler.latestWww, "A new request should have been made");
			www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 3000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", null }}, false);
        }
        
        [UnitTest]
        public void TestRetryFetchLeaderboard() {
            // AddScore returns the queued task, so the test can move its latestRetry.
            LeaderboardManager.ScoreTask task = 
                this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );

            www = HTTPRequestHandler.latestWww as TestingWWW;
            Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "getfollowingleaderboard", parameters, new Dictionary<string, System.Object>() {
                { "boardId", "-boardId-" },
            }, false);

            // Moving only the manager-wide timeOfLastRequest into the past is not enough. The
            // fetch is still unanswered and the task's own latestRetry is recent, so Poll sends
            // nothing.
            this.@this.timeOfLastRequest = DateTime.UtcNow.AddYears(-1);
            this.@this.Poll();
            Assert.True(www == HTTPRequestHandler.latestWww, "No new request expected");
            
            // Once the task's latestRetry is also a year old, Poll sends the same
            // getfollowingleaderboard request again.
            task.latestRetry = DateTime.UtcNow.AddYears(-1);
            this.@this.Poll();
            Assert.False(www == HTTPRequestHandler.latestWww, "New request expected");
            
            TestUtils.ValidateTurboNetRequest(HTTPRequestHandler.latestWww as TestingWWW, "getfollowingleaderboard", HTTPRequestHandler.latestParameters, new Dictionary<string, System.Object>() {
                { "boardId", "-boardId-" },
            }, false);
        }

        [UnitTest]
        public void TestSimultaneousRetryFetchLeaderboard() {
            // Two tasks for different boards, each sending its own fetch right away.
            LeaderboardManager.ScoreTask task1 = 
                this.@this.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );

            TestUtils.ValidateTurboNetRequest(HTTPRequestHandler.latestWww as TestingWWW, "getfollowingleaderboard", HTTPRequestHandler.latestParameters, new Dictionary<string, System.Object>() {
                { "boardId", "-boardId1-" },
            }, false);
            
            LeaderboardManager.ScoreTask task2 = 
                this.@this.AddScore(new string[] { "-boardId2-" }, new string[] { "-boardName2-" }, blobFilePath, 2000, null, new string[] { "-userid3-"}, null );
            TestUtils.ValidateTurboNetRequest(HTTPRequestHandler.latestWww as TestingWWW, "getfollowingleaderboard", HTTPRequestHandler.latestParameters, new Dictionary<string, System.Object>() {
                { "boardId", "-boardId2-" },
            }, false);

            // Both tasks wait in the process queue while their fetches are unanswered.
            Assert.Equal(2, this.@this.processQueueSize);

            www = HTTPRequestHandler.latestWww as TestingWWW;
            Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
            this.@this.timeOfLastRequest = DateTime.UtcNow.AddYears(-1);
            // Two polls with only timeOfLastRequest in the past send nothing, because neither
            // task's latestRetry has passed.
            this.@this.Poll();
            this.@this.Poll();
            Assert.True(www == HTTPRequestHandler.latestWww, "No new request expected");
            
            task1.latestRetry = DateTime.UtcNow.AddYears(-1);
            task2.latestRetry = DateTime.UtcNow.AddYears(-1);
            // With both tasks due, a single Poll sends only one request, for the task queued first
            // (boardId1).
            this.@this.Poll();
            Assert.False(www == HTTPRequestHandler.latestWww, "New request expected");
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "getfollowingleaderboard", parameters, new Dictionary<string, System.Object>() {
                { "boardId", "-boardId1-" },
            }, false);
            
            // timeOfLastRequest is moved back again before the second due task (boardId2) is sent,
            // so one request goes out per throttle window.
            this.@this.timeOfLastRequest = DateTime.UtcNow.AddYears(-1);
            this.@this.Poll();
            Assert.False(www == HTTPRequestHandler.latestWww, "New request expected");
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "getfollowingleaderboard", parameters, new Dictionary<string, System.Object>() {
                { "boardId", "-boardId2-" },
            }, false);
        }
        
        [UnitTest]
        public void TestUploadWorseScore() {
			// 3000 against friendLeaderboardResponse passes userId1 and userId2 and is uploaded.
			this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );
			www = HTTPRequestHandler.latestWww as TestingWWW;
			www.text = friendLeaderboardResponse;
			www.isDone = true;

            // This Poll reads the leaderboard and sends sethighscore. The next reply answers that
            // request.
            this.@this.Poll();

			www = HTTPRequestHandler.latestWww as TestingWWW;
			www.text = successResponse;
			www.isDone = true;

            this.@this.Poll();
            
            // After the success reply the task is gone from both queues.
            Assert.Equal(0, this.@this.processQueueSize);
            Assert.Equal(0, this.@this.uploadQueueSize);
        }

        [UnitTest]
        public void TestRetryUpload() {
            LeaderboardManager.ScoreTask task = 
                this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );
            www = HTTPRequestHandler.latestWww as TestingWWW;
            Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
            www.text = friendLeaderboardResponse;
            www.isDone = true;
            // The fetch is answered, so this Poll sends the first sethighscore for the task.
            this.@this.Poll();
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 3000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId1-", "-userId2-" } }}, false);

            // The sethighscore is left unanswered. The polls move the task into the upload queue
            // but send nothing, because latestRetry is recent.
            this.@this.timeOfLastRequest = DateTime.UtcNow.AddYears(-1);
            this.@this.Poll();
            this.@this.Poll();
            
            Assert.Equal(0, this.@this.processQueueSize);
            Assert.Equal(1, this.@this.uploadQueueSize);
            
            Assert.True(www == HTTPRequestHandler.latestWww, "No new request expected");

            // With latestRetry in the past, the same sethighscore is sent again with the same
            // passed ids.
            task.latestRetry = DateTime.UtcNow.AddYears(-1);
            this.@this.Poll();
            Assert.False(www == HTTPRequestHandler.latestWww, "New request expected");
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId-" } },
                { "boardName", new System.Object[] { "-boardName-" } },
                { "score", 3000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId1-", "-userId2-" } }}, false);
        }

        [UnitTest]
        public void TestSimultaneousRetryUpload() {
            LeaderboardManager.ScoreTask task1 = 
                this.@this.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            Dictionary<string,System.Object> parameters = HTTPRequestHandler.latestParameters;
            www.text = friendLeaderboardResponse;
            www.isDone = true;
            // The first task's fetch is answered and polled before the second task is added, so
            // its sethighscore goes out first.
            this.@this.Poll();
            
            LeaderboardManager.ScoreTask task2 = 
                this.@this.AddScore(new string[] { "-boardId2-" }, new string[] { "-boardName2-" }, blobFilePath, 3000, null, new string[] { "-userid3-"}, null );
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            www.text = friendLeaderboardResponse;
            www.isDone = true;
            // The second task's fetch is answered the same way. Both tasks pass userId1 and
            // userId2 with 3000.
            this.@this.Poll();
            
            this.@this.Poll();
            this.@this.Poll();
            
            // Both tasks now wait in the upload queue with their sethighscore requests unanswered.
            Assert.Equal(0, this.@this.processQueueSize);
            Assert.Equal(2, this.@this.uploadQueueSize);
            
            this.@this.timeOfLastRequest = DateTime.UtcNow.AddYears(-1);
            task1.latestRetry = DateTime.UtcNow.AddYears(-1);
            task2.latestRetry = DateTime.UtcNow.AddYears(-1);
            // With the throttle and both retry times in the past, one Poll re-sends only the first
            // task's sethighscore (boardId1).
            this.@this.Poll();
            Assert.False(www == HTTPRequestHandler.latestWww, "New request expected");
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId1-" } },
                { "boardName", new System.Object[] { "-boardName1-" } },
                { "score", 3000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId1-", "-userId2-" } }}, false);
            
            // After another throttle rewind, the next Poll re-sends the second task's sethighscore
            // (boardId2).
            this.@this.timeOfLastRequest = DateTime.UtcNow.AddYears(-1);
            this.@this.Poll();
            Assert.False(www == HTTPRequestHandler.latestWww, "New request expected");
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            parameters = HTTPRequestHandler.latestParameters;
            TestUtils.ValidateTurboNetRequest(www, "sethighscore", parameters, new Dictionary<string, System.Object>() {
                { "boardId", new System.Object[] { "-boardId2-" } },
                { "boardName", new System.Object[] { "-boardName2-" } },
                { "score", 3000 },
                { "secondaryScore", null },
                { "uploaded", false },
                { "playedUserId", new System.Object[] { "-userid3-" } },
                { "passedUserIds", new List<System.Object> { "-userId1-", "-userId2-" } }}, false);
        }

        [UnitTest]
        public void WorthlessTest() {
            // Four ever-lower scores on one board. Each is an improvement, so each AddScore sends
            // its own fetch, captured as www1 to www4.
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 7000, null, new string[] { "-userid3-"}, null );
            TestingWWW www1 = HTTPRequestHandler.latestWww as TestingWWW;
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 6000, null, new string[] { "-userid3-"}, null );
            TestingWWW www2 = HTTPRequestHandler.latestWww as TestingWWW;
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 5000, null, new string[] { "-userid3-"}, null );
            TestingWWW www3 = HTTPRequestHandler.latestWww as TestingWWW;
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 4000, null, new string[] { "-userid3-"}, null );
            TestingWWW www4 = HTTPRequestHandler.latestWww as TestingWWW;

            // The fetches are answered one per Poll. The newest request after each Poll is kept
            // (www5 to www8) so it can be answered later.
            www1.text = friendLeaderboardResponse;
            www1.isDone = true;
            this.@this.Poll();

            TestingWWW www5 = HTTPRequestHandler.latestWww as TestingWWW;
            www2.text = friendLeaderboardResponse;
            www2.isDone = true;
            this.@this.Poll();

            TestingWWW www6 = HTTPRequestHandler.latestWww as TestingWWW;
            www3.text = friendLeaderboardResponse;
            www3.isDone = true;
            this.@this.Poll();

            TestingWWW www7 = HTTPRequestHandler.latestWww as TestingWWW;
            www4.text = friendLeaderboardResponse;
            www4.isDone = true;
            this.@this.Poll();

            TestingWWW www8 = HTTPRequestHandler.latestWww as TestingWWW;
            // Some of the requests sent after the fetches are answered with uploadUrlResponse.
            // Each Poll's newest request is captured as the next one to answer.
            www5.text = uploadUrlResponse;
            www5.isDone = true;
            this.@this.Poll();

            TestingWWW www9 = HTTPRequestHandler.latestWww as TestingWWW;
            www6.text = uploadUrlResponse;
            www6.isDone = true;
            this.@this.Poll();

            TestingWWW www11 = HTTPRequestHandler.latestWww as TestingWWW;
            www8.text = uploadUrlResponse;
            www8.isDone = true;
            this.@this.Poll();

            TestingWWW www13 = HTTPRequestHandler.latestWww as TestingWWW;
            // www9 and www11 get success replies, while www7 and www13 are still unanswered.
            www9.text = successResponse;
            www9.isDone = true;
            this.@this.Poll();

            www11.text = successResponse;
            www11.isDone = true;
            this.@this.Poll();

            // At this point the process queue is empty and the upload queue counts one task.
            Assert.Equal(0, this.@this.processQueueSize);
            Assert.Equal(1, this.@this.uploadQueueSize);

            // Of the next four scores, 2000 and 1000 beat 4000 and the score before them. www17
            // and www21 are read right after those two calls.
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 2000, null, new string[] { "-userid3-"}, null );
            TestingWWW www17 = HTTPRequestHandler.latestWww as TestingWWW;
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 6000, null, new string[] { "-userid3-"}, null );
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 5000, null, new string[] { "-userid3-"}, null );
            this.@this.AddScore(new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 1000, null, new string[] { "-userid3-"}, null );
            TestingWWW www21 = HTTPRequestHandler.latestWww as TestingWWW;

            // With two fetches outstanding, the process queue counts one task and the upload queue
            // none.
            Assert.Equal(1, this.@this.processQueueSize);
            Assert.Equal(0, this.@this.uploadQueueSize);

            // Answering www17 and www21 moves the new scores on. The requests sent are captured as
            // www19 and www25.
            www17.text = friendLeaderboardResponse;
            www17.isDone = true;
            this.@this.Poll();

            TestingWWW www19 = HTTPRequestHandler.latestWww as TestingWWW;
            www21.text = friendLeaderboardResponse;
            www21.isDone = true;
            this.@this.Poll();

            TestingWWW www25 = HTTPRequestHandler.latestWww as TestingWWW;

            Assert.Equal(0, this.@this.processQueueSize);
            Assert.Equal(1, this.@this.uploadQueueSize);

            // The remaining requests are given uploadUrlResponse in a different order from the one
            // they were sent in (www7, www25, www19).
            www7.text = uploadUrlResponse;
            www7.isDone = true;
            this.@this.Poll();

            TestingWWW www27 = HTTPRequestHandler.latestWww as TestingWWW;
            www25.text = uploadUrlResponse;
            www25.isDone = true;
            this.@this.Poll();

            TestingWWW www23 = HTTPRequestHandler.latestWww as TestingWWW;
            www19.text = uploadUrlResponse;
            www19.isDone = true;
            this.@this.Poll();

            TestingWWW www29 = HTTPRequestHandler.latestWww as TestingWWW;

            // Every remaining request gets successResponse in a mixed order, including www13 from
            // the first round.
            www23.text = successResponse;
            www23.isDone = true;
            this.@this.Poll();

            www29.text = successResponse;
            www29.isDone = true;
            this.@this.Poll();
            
            www13.text = successResponse;
            www13.isDone = true;
            this.@this.Poll();
            
            www27.text = successResponse;
            www27.isDone = true;
            this.@this.Poll();

            // Once every captured request has been answered, both queues are empty.
            Assert.Equal(0, this.@this.processQueueSize);
            Assert.Equal(0, this.@this.uploadQueueSize);
        }

        [UnitTest]
        public void TestAddNotImprovedScore() {
            this.@this.AddScore(
                new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 9000, null, new string[] { "-userid3-"}, null );
            www = HTTPRequestHandler.latestWww as TestingWWW;

            // 10000 is worse than the queued 9000 for the same board, so no request is sent, even
            // though playedUserId differs.
            this.@this.AddScore(
                new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 10000, null, new string[] { "-userid6-"}, null );

            Assert.True(www == HTTPRequestHandler.latestWww, "Did not expect a new request since we submitted a worse score");
        }
        
        [UnitTest]
        public void TestAddImprovedScore() {
            this.@this.AddScore(
                new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 9000, null, new string[] { "-userid3-"}, null );
            www = HTTPRequestHandler.latestWww as TestingWWW;

            // 8000 beats the queued 9000, so a new fetch is sent for it.
            this.@this.AddScore(
                new string[] { "-boardId-" }, new string[] { "-boardName-" }, blobFilePath, 8000, null, new string[] { "-userid3-"}, null );

            // Needs to schedule another request
            Assert.False(www == HTTPRequestHandler.latestWww, "Expected a new request since we submitted a better score, but found the old request");
        }

        [UnitTest]
        public void TestInsertLocalScoreOnPagedLeaderboard() {
            // Request the first world leaderboard page, which won't contain my own score (since it's on
            // the second page).
            Leaderboard leaderboardPage = null;
            // The world leaderboard is fetched. Its first reply is answered below.
            LeaderboardManager.CachedLeaderboard cachedLeaderboard = this.@this.FetchWorldLeaderboard("-boardId1-");
            cachedLeaderboard.onUpdate = delegate(Leaderboard leaderboard) {
                leaderboardPage = leaderboard;
            };

            // 2 * 20 + 20 / 2 = 50. With zero-based pages of 20, rank 50 is the 11th entry of page
            // index 2 (ranks 40 to 59).
            int myOwnRank = 2 * worldPageSize + worldPageSize / 2; // My own rank, which is half way into page 2

            www = HTTPRequestHandler.latestWww as TestingWWW;
            // Page 0 holds ranks 0 to 19 with scores 1000 to 20000, so the local user is not on
            // it.
            www.text = CreateWorldLeaderboardPage(0, false, myOwnRank); 
            www.isDone = true;
            
            // I submit a score that's worse than the first score on the first leaderboard page
            this.@this.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, null, worldPageSize * 1000 + 500, null, null, null);

            // And then process all score uploads and fetches
            cachedLeaderboard.Poll();
            
            Assert.True(leaderboardPage != null);
            Assert.True(leaderboardPage.GetScore(user.userId) == null, "My local score shouldn't be on the first world leaderboard page.");
            // Page 0 keeps exactly its 20 server entries, with no local score added.
            Assert.Equal(worldPageSize, leaderboardPage.Count);

            // Now request the second leaderboard page, which should contain my local score                    
            cachedLeaderboard = this.@this.FetchNextLeaderboard(leaderboardPage);
            
            cachedLeaderboard.onUpdate = delegate(Leaderboard leaderboard) {
                leaderboardPage = leaderboard;
            };

            www = HTTPRequestHandler.latestWww as TestingWWW;
            // Page 1 holds scores 21000 to 40000, all worse than 20500.
            www.text = CreateWorldLeaderboardPage(1, false, myOwnRank);
            www.isDone = true;

            cachedLeaderboard.Poll();
            
            IList<Highscore> allScores = leaderboardPage.GetSortedList();
            // 21 entries: the 20 server rows plus the local 20500, which sorts first.
            Assert.Equal(worldPageSize + 1, leaderboardPage.Count);
            Assert.True(allScores[0].userId == user.userId, "The first score on the second world leaderboard page should be my own.");
            
            // Finally, request the third leaderboard page to verify that there isn't a duplicate local score                    
            cachedLeaderboard = this.@this.FetchNextLeaderboard(leaderboardPage);
            cachedLeaderboard.onUpdate = delegate(Leaderboard leaderboard) {
                leaderboardPage = leaderboard;
            };

            www = HTTPRequestHandler.latestWww as TestingWWW;
            // Page 2 has the local user's server entry at rank 50 with score 51000.
            www.text = CreateWorldLeaderboardPage(2, false, myOwnRank);
            www.isDone = true;

            cachedLeaderboard.Poll();            
            
            // 19 entries: the server row for the local user is dropped, because the local score
            // was already shown on page 1.
            Assert.Equal(worldPageSize - 1, leaderboardPage.Count);
            Assert.True(leaderboardPage.GetScore(user.userId) == null, "My local score shouldn't be on the third world leaderboard page.");            
        }
        
        // Creates a json string for a world leaderboard response.
        // Scores count up from (page * worldPageSize + 1) * 1000 in steps of 1000, and each entry's
        // facebookId and userId are derived from its score. If an entry's rank equals 'myOwnRank', it
        // gets the local user's ids instead. Unless it's the last page, a "nextPageCursor" is included.
        private string CreateWorldLeaderboardPage(int page, bool lastPage, int myOwnRank = -1) {
            string response = "{ \"highscores\": [";
            for(int i = 0; i < worldPageSize; ++i) {
                // The rank runs on across pages. For example, page 1 with i = 0 gives rank 20.
                int rank = page * worldPageSize + i;
                // Rank 20 gives (1 + 20) * 1000 = 21000. The product is computed as int and then
                // widened to long.
                long score = (1 + rank) * 1000;
                // Ids are built from the score, for example "-userId21000-", so every entry has
                // distinct ids that never match the local user unless replaced below.
                long userRank = score;
                if(rank == myOwnRank) {                    
                    // 0 turns the ids into "-userId0-" and "-fbId0-", the ids of the user built in
                    // SetUp.
                    userRank = 0;
                }
                response += "{ \"facebookId\":\"-fbId" + userRank + "-\", \"userId\":\"-userId" + userRank + "-\", \"score\": " + score + " }";
            }
            response += "], ";
            
            // The paging tests always pass false, so every generated page carries a
            // nextPageCursor.
            if(!lastPage) {
                response += "\"nextPageCursor\":\"-nextPageCursor-\", ";
            } 
            response += "\"result\": \"SUCCESS\" }";
            return response;
        }
        
        [UnitTest]
        public void TestInsertLocalScoreInEmptyPagedLeaderboard() {
            // This tests more or less the same as above, EXCEPT, that the first leaderboard page comes back
            // completely empty. 
            Leaderboard leaderboardPage = null;
            LeaderboardManager.CachedLeaderboard cachedLeaderboard = this.@this.FetchWorldLeaderboard("-boardId1-");
            cachedLeaderboard.onUpdate = delegate(Leaderboard leaderboard) {
                leaderboardPage = leaderboard;
            };
            
            www = HTTPRequestHandler.latestWww as TestingWWW;
            // The first page comes back empty and has no nextPageCursor.
            www.text = emptyWorldLeaderboardResponse; 
            www.isDone = true;
            
            // With a null blob path and 1000 as the only score, the local user has nothing to be
            // compared against on the page.
            this.@this.AddScore(new string[] { "-boardId1-" }, new string[] { "-boardName1-" }, null, 1000, null, null, null);
            
            // And then process all score uploads and fetches
            cachedLeaderboard.Poll();
            
            Assert.True(leaderboardPage != null);

            IList<Highscore> allScores = leaderboardPage.GetSortedList();
            // The empty page gains exactly one entry, the local score, which is also first in
            // sorted order.
            Assert.Equal(1, leaderboardPage.Count);
            Assert.True(allScores[0].userId == user.userId, "My score should be the only score in the leaderboard.");
        }
}
