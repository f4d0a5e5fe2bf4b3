/*
 * Tests for the base Client's friend leaderboard call, with TestingWWW replacing network access. A
 * test issues the request with an explicit facebookId list, reads the captured www from
 * HTTPRequestHandler, sets its text and isDone as a fake reply, and calls Poll to make the client
 * run the success or error callback. One test checks how a valid reply is parsed; the other checks
 * that JSON which cannot be parsed gives INVALID_RESPONSE.
 */
using UnityEngine;
using SharpUnit;
using System;
using System.Collections.Generic;
using Drasania.Net;

public class Client_Test : TestCase
{
    /// <summary>
    /// Client under test; unlike AuthenticatedClient it has no user, so facebookIds must be passed
    /// in.
    /// </summary>
    private Client @this;
    private TestingWWW www;

    private string friendLeaderboardResponse = "{ \"highscores\": [{ \"facebookId\":\"-fbId1-\"  , \"userId\":\"-userId1-\", \"score\":5678 }" +
                                               "{ \"facebookId\":\"-fbId2-\" , \"userId\":\"-userId2-\", \"score\":1234 }" +
                                               "{ \"facebookId\":\"-fbId3-\"  , \"userId\":\"-userId3-\", \"score\":8000 }" +
                                               "{ \"facebookId\":\"-fbId4-\" , \"userId\":\"-userId4-\", \"score\":8000 }] , \"result\": \"SUCCESS\" }";

    public override void SetUp()
    {
        HTTPRequestHandler.SetWWWType( typeof( TestingWWW ) );
        // The WWW type is swapped before the client is built, so its requests can be captured.
        this.@this = new Client( "-game-", "-version-", "-platform-", "-protocolVersion-" );
    }

    public override void TearDown()
    {
        this.@this = null;
        HTTPRequestHandler.SetWWWType( typeof( RealWWW ) );
    }

    [UnitTest]
    public void TestGetFriendLeaderboard()
    {

        bool reqPerformed = false;

        // An explicit id list is required here, since this client has no friend manager to supply
        // one.
        this.@this.GetFriendLeaderboard("-boardId-", new List<string> { "-fbId1-", "fbId2-" }, null, null, null,
                                     delegate (Leaderboard highscoreDict)
                                     {
                                         reqPerformed = true;
                                         var highscores = highscoreDict.GetSortedList();
                                         Assert.Equal(4, highscores.Count);
                                         Assert.Equal(5678f,highscores[1].score);
                                         // Besides the score, the test checks that the userId from
                                         // the reply is kept on the same entry.
                                         Assert.Equal("-userId1-", highscores[1].userId);
                                         Assert.Null(highscores[0].twitterId);
                                         Assert.Null(highscores[0].secondaryScore);
                                     },
                                     delegate (ResponseStatus status, string errorMessage)
                                     {
                                         Assert.True(false);
                                     });

        // No reply has been set yet, so this Poll must not run any callback.
        this.@this.Poll();
        Assert.False(reqPerformed);

        www = (TestingWWW)HTTPRequestHandler.latestWww;
        www.text = friendLeaderboardResponse;
        www.isDone = true;

        this.@this.Poll();
        Assert.True(reqPerformed);
    }

    [UnitTest]
    public void TestFailedGetFriendLeaderboard()
    {
        bool reqPerformed = false;

        this.@this.GetFriendLeaderboard("-boardId-", new List<string> { "-fbId1-", "fbId2-" }, null, null, null,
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
        // Extra text before valid JSON makes parsing fail, which must give INVALID_RESPONSE rather
        // than a partial leaderboard.
        www.text = "{fuckupdata" + friendLeaderboardResponse;
        www.isDone = true;

        this.@this.Poll();
        Assert.True(reqPerformed);
    }
}
