using NativeComm.components.gamelib;
using System;
using System.Collections.Generic;

namespace NativeComm.components{

/// <summary>
/// Game services: sign-in, achievements, leaderboards and cloud saves. The login callback given to
/// initLogin hears every status change, including those that follow authenticateUser and
/// logoutUser; cloud-save results go to the callbacks registered per storage name.
/// </summary>
public class GameLib : BaseComp
{
	public const int LOGIN_STATUS_SIGNED = 1;
	public const int LOGIN_STATUS_NOT_SIGNED = 2;
	public const int LOGIN_STATUS_ERROR = 3;

	// Login status flags in arg2
	private const int LOGIN_FORCED = 1;
	private const int LOGIN_USER_INITIATED = 2;

	private const int GL_IS_AVAILABLE = 1;
	private const int GL_CLOUD_AVAILABLE = 2;
	private const int GL_INIT_LOGIN = 3;
	private const int GL_AUTHENTICATE = 4;
	private const int GL_LOGOUT = 5;
	private const int GL_SHOW_PROFILE = 6;
	private const int GL_SEND_EVENT = 7;
	private const int GL_SET_PRESENCE = 8;
	private const int GL_LOAD_ACHIEVEMENTS = 9;
	private const int GL_GET_ACHIEVEMENTS = 10;
	private const int GL_CANCEL_ACHIEVEMENTS_IMAGES = 11;
	private const int GL_SHOW_ACHIEVEMENTS = 12;
	private const int GL_REPORT_ACHIEVEMENT = 13;
	private const int GL_SHOW_SCORES = 14;
	private const int GL_SET_SCORE = 15;
	private const int GL_GET_LOCAL_SCORE = 16;
	private const int GL_GET_SCORES = 17;
	private const int GL_LOAD_STORAGE = 18;
	private const int GL_SET_STORAGE = 19;

	private const int R_IS_AVAILABLE = 1;
	private const int R_CLOUD_AVAILABLE = 2;
	private const int R_LOGIN_STATUS = 3;
	private const int R_ACHIEVEMENTS = 4;
	private const int R_ACHIEVEMENT_IMAGE = 5;
	private const int R_SHOW_ACHIEVEMENTS = 6;
	private const int R_REPORT_ACHIEVEMENT = 7;
	private const int R_LOCAL_SCORE = 8;
	private const int R_SCORES = 9;
	private const int R_STORAGE_DATA = 10;
	private const int R_STORAGE_CONFLICT = 11;
	private const int R_SET_STORAGE = 12;

	private Action<int, bool, UserInfo, bool> loginCB;
	private UserInfo user;
	private Action<string, byte[]> achievementsImagesCB;
	private readonly Dictionary<string, Action<StorageData>> storageDataCBs = new Dictionary<string, Action<StorageData>>();
	private readonly Dictionary<string, Action<List<object>, string>> storageConflictCBs = new Dictionary<string, Action<List<object>, string>>();

	public GameLib(int commId, NComm nComm) : base(commId, nComm){
	}

	public void isAvailable(Action<bool> cb){
		send(GL_IS_AVAILABLE, addCallbacks(cb));
	}

	public void isCloudStorageAvailable(Action<bool> cb){
		send(GL_CLOUD_AVAILABLE, addCallbacks(cb));
	}

	public void initLogin(Action<int, bool, UserInfo, bool> cb, int photoSize){
		loginCB = cb;
		send(GL_INIT_LOGIN, 0, photoSize, 0, null);
	}

	/// <summary>
	/// Null while nobody is signed in.
	/// </summary>
	public UserInfo getUserInfo(){
		return user;
	}

	public void authenticateUser(){
		send(GL_AUTHENTICATE, 0);
	}

	public void logoutUser(){
		send(GL_LOGOUT, 0);
	}

	public void showUserProfile(string userId){
		send(GL_SHOW_PROFILE, 0, new Dictionary<string, object> {{"i", userId}});
	}

	public void sendEvent(string name, Dictionary<string, object> dimensions, Dictionary<string, object> measurements, int inc){
		send(GL_SEND_EVENT, 0, inc, 0, new Dictionary<string, object> {{"n", name}, {"d", dimensions}, {"m", measurements}});
	}

	public void setPresence(bool activeInTitle, string presenceId, List<string> tokens){
		send(GL_SET_PRESENCE, 0, activeInTitle ? 1 : 0, 0, new Dictionary<string, object> {{"p", presenceId}, {"l", tokens}});
	}

	public void loadAchievements(Action<List<Achievement>> cb, bool withImages, int imageSize){
		send(GL_LOAD_ACHIEVEMENTS, addCallbacks(cb), withImages ? 1 : 0, imageSize, null);
	}

	/// <summary>
	/// Images arrive one by one after the list, until cancelGetAchievementsImages.
	/// </summary>
	public void getAchievements(Action<List<Achievement>> cb, Action<string, byte[]> achievementsImagesCB){
		this.achievementsImagesCB = achievementsImagesCB;
		send(GL_GET_ACHIEVEMENTS, addCallbacks(cb));
	}

	public void cancelGetAchievementsImages(){
		achievementsImagesCB = null;
		send(GL_CANCEL_ACHIEVEMENTS_IMAGES, 0);
	}

	public void showAchievements(Action<bool> cb){
		send(GL_SHOW_ACHIEVEMENTS, cb != null ? addCallbacks(cb) : 0);
	}

	public void reportAchievement(string achievementId, int progress, bool useLegacyAPI, Action<bool> cb){
		send(GL_REPORT_ACHIEVEMENT, addCallbacks(cb), progress, useLegacyAPI ? 1 : 0, new Dictionary<string, object> {{"i", achievementId}});
	}

	public void showScores(string leaderboardId){
		send(GL_SHOW_SCORES, 0, new Dictionary<string, object> {{"l", leaderboardId}});
	}

	public void setScore(string leaderboardId, int score, bool isLegacy){
		send(GL_SET_SCORE, 0, score, isLegacy ? 1 : 0, new Dictionary<string, object> {{"l", leaderboardId}});
	}

	public void getScoreForLocalPlayer(string leaderboardId, bool friends, Action<Score, bool> cb){
		send(GL_GET_LOCAL_SCORE, addCallbacks(cb), friends ? 1 : 0, 0, new Dictionary<string, object> {{"l", leaderboardId}});
	}

	public void getScores(string leaderboardId, bool friends, int skip, int limit, Action<bool, bool, List<Score>> cb){
		send(GL_GET_SCORES, addCallbacks(cb), skip, limit, new Dictionary<string, object> {{"l", leaderboardId}, {"f", friends ? 1 : 0}});
	}

	public void setSavedGameCB(string name, Action<StorageData> onData, Action<List<object>, string> onConflict){
		storageDataCBs[name] = onData;
		storageConflictCBs[name] = onConflict;
	}

	/// <summary>
	/// The result comes to the callbacks registered for name with setSavedGameCB.
	/// </summary>
	public void loadStorageData(string name, string userId, bool useLegacyAPI, bool reload){
		send(GL_LOAD_STORAGE, 0, useLegacyAPI ? 1 : 0, reload ? 1 : 0, new Dictionary<string, object> {{"n", name}, {"u", userId}});
	}

	/// <summary>
	/// A save made from an older index than the cloud's comes back as a conflict, unless it
	/// resolves one.
	/// </summary>
	public void setStorageData(string name, string sData, bool resolve, int dataIndex, string userId, bool useLegacyAPI, Action<bool> cb){
		send(GL_SET_STORAGE, addCallbacks(cb), resolve ? 1 : 0, dataIndex,
			new Dictionary<string, object> {{"n", name}, {"d", sData}, {"u", userId}, {"lg", useLegacyAPI ? 1 : 0}});
	}

	public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data){
		switch(command){
			case R_IS_AVAILABLE:
			case R_CLOUD_AVAILABLE:
			case R_SHOW_ACHIEVEMENTS:
			case R_REPORT_ACHIEVEMENT:
			case R_SET_STORAGE:
				getCallback<Action<bool>>(reqId)(arg1 == 1);
				break;
			case R_LOGIN_STATUS:
				UserInfo oldUser = user;
				user = arg1 == LOGIN_STATUS_SIGNED ? new UserInfo((Dictionary<string, object>) data["u"]) : null;
				if(loginCB != null){
					loginCB(arg1, (arg2 & LOGIN_FORCED) != 0, oldUser, (arg2 & LOGIN_USER_INITIATED) != 0);
				}
				break;
			case R_ACHIEVEMENTS:
				List<Achievement> achievements = null;
				if(arg1 == 1){
					achievements = new List<Achievement>();
					foreach(object a in (List<object>) data["l"]){
						achievements.Add(new Achievement((Dictionary<string, object>) a));
					}
				}
				getCallback<Action<List<Achievement>>>(reqId)(achievements);
				break;
			case R_ACHIEVEMENT_IMAGE:
				if(achievementsImagesCB != null){
					achievementsImagesCB((string) data["i"], Convert.FromBase64String((string) data["d"]));
				}
				break;
			case R_LOCAL_SCORE:
				getCallback<Action<Score, bool>>(reqId)(arg1 == 1 ? new Score(data) : null, arg1 == 1);
				break;
			case R_SCORES:
				List<Score> scores = null;
				if(arg1 == 1){
					scores = new List<Score>();
					foreach(object s in (List<object>) data["l"]){
						scores.Add(new Score((Dictionary<string, object>) s));
					}
				}
				getCallback<Action<bool, bool, List<Score>>>(reqId)(arg1 == 1, arg2 == 1, scores);
				break;
			case R_STORAGE_DATA:
				Action<StorageData> onData;
				if(storageDataCBs.TryGetValue((string) data["n"], out onData)){
					object sData;
					data.TryGetValue("d", out sData);
					onData(new StorageData((string) sData, arg1 == 1, (string) data["u"], arg2));
				}
				break;
			case R_STORAGE_CONFLICT:
				Action<List<object>, string> onConflict;
				if(storageConflictCBs.TryGetValue((string) data["n"], out onConflict)){
					onConflict((List<object>) data["l"], (string) data["u"]);
				}
				break;
		}
	}
}

}
