/*
 * Tests for AuthenticatedClient that run every request through TestingWWW in place of a network
 * call. Each test calls a client method, reads the captured request from HTTPRequestHandler's
 * static latestWww and latestParameters, and checks the parameters with
 * TestUtils.ValidateTurboNetRequest. It then fakes the server reply by setting the captured www's
 * text and isDone, and calls Poll so the client hands the reply to the success, error or invalid
 * callback. Highscore tests follow a two-request exchange, where a reply carrying an upload URL
 * causes the client to send a second request.
 */
using UnityEngine;
using SharpUnit;
using System;
using System.Collections.Generic;
using Drasania.Net;

public class AuthenticatedClient_Test : TestCase
{
    /// <summary>
    /// Client under test, rebuilt in SetUp for each test so no request state carries over between
    /// tests.
    /// </summary>
    private AuthenticatedClient @this;
    /// <summary>
    /// Captured TestingWWW of the request a test is driving; writing its text and isDone stands in
    /// for the server reply.
    /// </summary>
    private TestingWWW www;

    /// <summary>
    /// Canned replies: a FAILED result, which routes to the error callback, and a plain SUCCESS
    /// result.
    /// </summary>
    private string failedResponse = "{ \"result\" : \"FAILED\" , \"errorMessage\" : \"error\"  }";
    private string successResponse = "{ \"result\" : \"SUCCESS\" , \"errorMessage\" : \"\"  }";
    /// <summary>
    /// Reply to the first highscore request; its uploadUrl makes the client send a second request
    /// before it reports success.
    /// </summary>
    private string uploadUrlResponse = "{ \"uploadUrl\" : \"-url-\", \"invalid\" : false, \"result\" : \"SUCCESS\" , \"errorMessage\" : \"\" }";
    /// <summary>
    /// SUCCESS reply with invalid set to true, which SetHighscore routes to its invalid-score
    /// callback rather than to success.
    /// </summary>
    private string invalidHighscoreResponse = "{ \"invalid\" : true, \"result\" : \"SUCCESS\" , \"errorMessage\" : \"\" }";
    /// <summary>
    /// Four highscore entries, two of them tied at 8000; the leaderboard tests count and index the
    /// parsed result.
    /// </summary>
    private string friendLeaderboardResponse = "{ \"highscores\": [{ \"facebookId\":\"-fbId1-\"  , \"userId\":\"-userId1-\", \"score\":5678 }" +
                                              "{ \"facebookId\":\"-fbId2-\" , \"userId\":\"-userId2-\", \"score\":1234 }" +
                                              "{ \"facebookId\":\"-fbId3-\"  , \"userId\":\"-userId3-\", \"score\":8000 }" +
                                              "{ \"facebookId\":\"-fbId4-\" , \"userId\":\"-userId4-\", \"score\":8000 }] , \"result\": \"SUCCESS\" }";


    private FacebookUser user;
    private FacebookFriendManager facebookFriendManager;

    public override void SetUp()
    {
        // Must run before the client is built, so every request it sends goes through TestingWWW
        // and can be inspected.
        HTTPRequestHandler.SetWWWType( typeof( TestingWWW ) );
        user = new FacebookUser( "-userId-", "-password-", "-username-", "-name-", new FacebookCredentials( "-fbId-", "-fbId-", "-accessToken-", "-name-" ) );
        facebookFriendManager = new FacebookFriendManager(user, null);
        this.@this = new AuthenticatedClient( "-game-", "-version-", "-platform-", "-protocolVersion-", user );
        // Friend and follow managers are assigned directly to the client's fields, so the tests
        // control them.
        this.@this.facebookFriendManager = facebookFriendManager;
        this.@this.followManager = new FollowManager("dont_save");
    }

    public override void TearDown()
    {
        this.@this = null;
        facebookFriendManager = null;
        user = null;
        // Puts RealWWW back so code that runs after the test makes real requests again.
        HTTPRequestHandler.SetWWWType( typeof( RealWWW ) );
    }

    [UnitTest]
    public void TestSetUserData()
    {
        AuthenticatedClient @this = this.@this;
        Dictionary<string, string> data = new Dictionary<string, string>() { { "key1", "value1" }, { "key2", "value2" }, { "key3", "value3" }, { "key4", "value4" } };
        Dictionary<string, bool> permissions = new Dictionary<string, bool>() { { "key1", true }, { "key2", true }, { "key3", true }, { "key4", true } };
        // Both callbacks are empty because no reply is delivered; the test checks only the
        // outgoing request.
        @this.SetUserData( data, permissions, delegate() { }, delegate(ResponseStatus status, string errorMessage) { } );
        www = (TestingWWW)HTTPRequestHandler.latestWww;
        Dictionary<string, object> latestParameters = HTTPRequestHandler.latestParameters;
        // Only the data map is expected in the request; the permissions dictionary passed above
        // does not appear among the checked parameters.
        Dictionary<string, object> expectedParameters = new Dictionary<string, object>() { { "data", new Dictionary<string, object>() { { "key1", "value1" }, { "key2", "value2" }, { "key3", "value3" }, { "key4", "value4" } } } };
        TestUtils.ValidateTurboNetRequest( latestParameters, expectedParameters, false );
    }

    [UnitTest]
    public void TestGetUserData()
    {
        bool reqPerformed = false;
        AuthenticatedClient @this = this.@this;
        List<string> keys = new List<string>() { "key1", "key2", "key3" };
        // The success callback checks that a value from the faked reply arrives in the returned
        // dictionary.
        @this.GetUserData( keys, delegate (Dictionary<string, string> data)
        {
            reqPerformed = true;
            Assert.True( data.ContainsKey( "key3" ), "missing key 'key3' in userdata response" );
            Assert.True( data["key3"].Equals( "value3" ) );
        }, delegate (ResponseStatus status, string errorMessage)
        {
        } );
        www = (TestingWWW)HTTPRequestHandler.latestWww;
        Dictionary<string, object> latestParameters = HTTPRequestHandler.latestParameters;
        Dictionary<string, object> expectedParameters = new Dictionary<string, object>() { { "keys", new List<object>() { "key1", "key2", "key3" } }  };
        TestUtils.ValidateTurboNetRequest( latestParameters, expectedParameters, false );
        // Reply JSON lists the keys in a different order from the request, so the lookup must go
        // by key.
        www.text = "{\"result\":\"SUCCESS\",\"errorMessage\":\"\",\"data\":{\"key2\":\"value2\",\"key1\":\"value1\",\"key3\":\"value3\"}}";
        www.isDone = true;
        // The callback runs only inside Poll, after isDone is set, so reqPerformed is still false
        // until this call.
        this.@this.Poll();
        Assert.True( reqPerformed );
    }

    [UnitTest]
    public void TestGetFriendLeaderboard()
    {
        // Fills the friend manager with friends, so the leaderboard request is built from a friend
        // list; TestEmptyFriendList skips this step.
        FacebookFriendManager_Test.CompleteUpdate(facebookFriendManager);
        bool reqPerformed = false;

        this.@this.GetFriendLeaderboard("-boardId-",
                                     delegate(Leaderboard highscoreDict)
                                     {
                                         reqPerformed = true;
                                         var highscores = highscoreDict.GetSortedList();
                                         Assert.Equal(4, highscores.Count);
                                         // The test expects the entry scored 5678 at index 1 of
                                         // the list returned by GetSortedList.
                                         Assert.Equal(5678f, highscores[1].score);
                                         Assert.Null(highscores[0].twitterId);
                                         Assert.Null(highscores[0].secondaryScore);
                                     },
                                     delegate (ResponseStatus status, string errorMessage)
                                     {
                                         Assert.True(false);
                                     });

        // Polling before isDone is set must not fire a callback.
        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        www.text = friendLeaderboardResponse;
        www.isDone = true;

        this.@this.Poll();
        Assert.True(reqPerformed);
    }

    [UnitTest]
    public void TestEmptyFriendList()
    {

        // Captured before the call, so the assertion below can show that a new request was issued.
        www = (TestingWWW)HTTPRequestHandler.latestWww;

        this.@this.GetFriendLeaderboard("-boardId-",
                                     delegate (Leaderboard highscoreDict)
                                     {
                                         Assert.True(false);
                                     },
                                     delegate (ResponseStatus status, string errorMessage)
                                     {
                                         Assert.True(false);
                                     });

        this.@this.Poll();

        // When fetching list of friends, an empty friend list will return a friend leaderboard of the current user only
        Assert.True(www != (TestingWWW)HTTPRequestHandler.latestWww);

        // So we expect a request containing only the current user
        www = (TestingWWW)HTTPRequestHandler.latestWww;
        // Expected request has the board id and a list holding only the user's own facebookId,
        // "-fbId-" from SetUp.
        Dictionary<string, object> latestParameters = HTTPRequestHandler.latestParameters;
        Dictionary<string, object> expectedParameters = new Dictionary<string, object>()
            { { "boardId", "-boardId-" }, { "facebookIds", new List<object> { user.GetCredentials<FacebookCredentials>().facebookId } }  };
        TestUtils.ValidateTurboNetRequest(latestParameters, expectedParameters, false);
    }

    [UnitTest]
    public void TestFailedGetFriendLeaderboard()
    {
        FacebookFriendManager_Test.CompleteUpdate(facebookFriendManager);
        bool reqPerformed = false;

        // Overload that takes an explicit facebookId list, with the three optional arguments left
        // null.
        this.@this.GetFriendLeaderboard("-boardId-", new List<string> {"-fbId1-", "fbId2-"}, null, null, null,
                                     delegate (Leaderboard highscores)
                                     {
                                         reqPerformed = true;
                                         Assert.True(false);
                                     },
                                     delegate (ResponseStatus status, string errorMessage)
                                     {
                                         reqPerformed = true;
                                         Assert.True(ResponseStatus.INVALID_RESPONSE == status, "Expected INVALID_RESPONSE, got " + status);
                                     });

        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        // Prepending this text breaks the JSON, so the client must report INVALID_RESPONSE through
        // the error callback.
        www.text = "{fuckupdata" + friendLeaderboardResponse;
        www.isDone = true;

        this.@this.Poll();
        Assert.True(reqPerformed);
    }

    [UnitTest]
    public void TestSetHighscore()
    {
        bool reqPerformed = false;
        // Each argument is a fixed value the first request is checked against, plus a 10000-byte
        // blob and a fresh UUID.
        this.@this.SetHighscore(new[] { "-boardId-" }, new[] { "-boardName-" }, 1234, null, new[] { "-id1-", "-id2-" }, new[] { "-id3-" }, null, new byte[10000], UUID.Generate(), delegate()
        {
            reqPerformed = true;
        },
        delegate(ResponseStatus status, string errorMessage)
        {
            reqPerformed = true;
            Assert.True( false );
        });

        // Two polls with no reply yet must leave both callbacks unfired.
        this.@this.Poll();
        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        Dictionary<string, object> latestParameters = HTTPRequestHandler.latestParameters;
        // First request: "uploaded" is false, and secondaryScore is present as null.
        Dictionary<string, object> expectedParameters = new Dictionary<string, object>()
        { { "boardId", new object[] { "-boardId-" } },
            { "boardName", new object[] { "-boardName-" } },
            { "score", 1234 },
            { "secondaryScore", null },
            { "uploaded", false }
        };
        TestUtils.ValidateTurboNetRequest(latestParameters, expectedParameters, false);
        // The upload URL reply does not finish the exchange; polling makes the client send a
        // second request.
        www.text = uploadUrlResponse;
        www.isDone = true;

        this.@this.Poll();
        this.@this.Poll();
        Assert.False(reqPerformed);

        // Re-read, because latestWww and latestParameters now belong to the second request.
        www = (TestingWWW)HTTPRequestHandler.latestWww;
        latestParameters = HTTPRequestHandler.latestParameters;
        // Second request has "uploaded" true, and secondaryScore is not among the expected keys.
        expectedParameters = new Dictionary<string, object>()
        { { "boardId", new object[] { "-boardId-" } },
            { "boardName", new object[] { "-boardName-" } },
            { "score", 1234 },
            { "uploaded", true }
        };
        // The third argument is true here, while the other checks in this file pass false.
        TestUtils.ValidateTurboNetRequest(latestParameters, expectedParameters, true);
        www.text = successResponse;
        www.isDone = true;

        this.@this.Poll();
        Assert.True( reqPerformed );
    }

    [UnitTest]
    public void TestSetInvalidatedHighscore()
    {
        bool reqPerformed = false;
        // The third delegate is the invalid-score callback, the only one allowed to fire in this
        // test.
        this.@this.SetHighscore(new[] { "-boardId-" }, new[] { "-boardName-" }, 1234, null, new[] { "-id1-", "-id2-" }, new[] { "-id3-" }, null, new byte[10000], UUID.Generate(), delegate()
        {
            reqPerformed = true;
            Assert.True(false);
        },
        delegate(ResponseStatus status, string errorMessage)
        {
            reqPerformed = true;
            Assert.True(false);
        }, delegate()
        {
            reqPerformed = true;
        });

        this.@this.Poll();
        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        www.text = invalidHighscoreResponse;
        www.isDone = true;

        this.@this.Poll();
        this.@this.Poll();
        Assert.True(reqPerformed);
    }

    [UnitTest]
    public void TestSetHighscoreFail()
    {
        bool reqPerformed = false;
        // A FAILED reply to the first request must reach the error callback and neither of the
        // other two.
        this.@this.SetHighscore(new[] { "-boardId-" }, new[] { "-boardName-" }, 1234, null, new[] { "-id1-", "-id2-" }, new[] { "-id3-" }, null, new byte[10000], UUID.Generate(), delegate()
        {
            reqPerformed = true;
            Assert.True(false);
        },
        delegate(ResponseStatus status, string errorMessage)
        {
            reqPerformed = true;
        }, delegate()
        {
            reqPerformed = true;
            Assert.True(false);
        });

        this.@this.Poll();
        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        www.text = failedResponse;
        www.isDone = true;

        this.@this.Poll();
        this.@this.Poll();
        Assert.True(reqPerformed);
    }

    [UnitTest]
    public void TestUploadBlobFail()
    {
        bool reqPerformed = false;
        // Same setup as TestSetHighscoreFail, but the failure is delivered on the second request
        // instead of the first.
        this.@this.SetHighscore(new[] { "-boardId-" }, new[] { "-boardName-" }, 1234, null, new[] { "-id1-", "-id2-" }, new[] { "-id3-" }, null, new byte[10000], UUID.Generate(), delegate()
        {
            reqPerformed = true;
            Assert.True(false);
        },
        delegate(ResponseStatus status, string errorMessage)
        {
            reqPerformed = true;
        }, delegate()
        {
            reqPerformed = true;
            Assert.True(false);
        });

        this.@this.Poll();
        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        www.text = uploadUrlResponse;
        www.isDone = true;

        // to parse uploadurl
        this.@this.Poll();
        this.@this.Poll();

        // The second request sent after the upload URL was parsed gets the FAILED reply, which
        // must reach the error callback.
        www = (TestingWWW)HTTPRequestHandler.latestWww;
        www.text = failedResponse;
        www.isDone = true;

        this.@this.Poll();
        this.@this.Poll();
        Assert.True(reqPerformed);
    }
}
