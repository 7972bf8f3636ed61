/*
 * Plays sound effects and background music through two audio mixer groups, and maps the stored
 * volume settings onto mixer levels. One-shot effects load asynchronously and wait in pendingFX
 * until their load finishes. Once loaded, they play on temporary child objects of
 * fxSourceContainer, which Update destroys when they stop. Music switches by fading the current
 * track out to silence and only then fading the next one in. PlayMusic only sets the target, and
 * Update drives the fade each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class AudioPlayer : MonoBehaviour
{
	public enum FX
	{
		BUTTON,
		POP_UP,
		TEAM_SLOT,
		BACK,
		MENU,
		ROLL_MAP,
		TUTORIAL,
	}
	
	public enum Music
	{
		MAIN_MENU,
		BOARD,
		BATTLE,
	}
	
	/// <summary>
	/// Tracks one pending effect. Each constructor sets exactly one field, and Update plays the
	/// effect once the clip is available or its request is done.
	/// </summary>
	private class AsyncOperationRef
	{
		public AssetBundleRequest assetBundleRequest;
		public ResourceRequest resourceRequest;
		
		public AudioClip audioClip;
		
		public AsyncOperationRef( AssetBundleRequest assetBundleRequestIn )
		{
			assetBundleRequest = assetBundleRequestIn;
		}
		
		public AsyncOperationRef( ResourceRequest resourceRequestIn )
		{
			resourceRequest = resourceRequestIn;
		}
		
		public AsyncOperationRef( AudioClip audioClipIn )
		{
			audioClip = audioClipIn;
		}
	}
	
	/// <summary>
	/// Keyed by effect name, so requesting the same name again before its load finishes replaces
	/// the earlier request and only one copy plays.
	/// </summary>
	Dictionary<string, AsyncOperationRef> pendingFX = new Dictionary<string, AsyncOperationRef>();
	
	[Header("Audio Mixer")]
	public UnityEngine.Audio.AudioMixerGroup fxAudioGroup;
	public UnityEngine.Audio.AudioMixerGroup musicAudioGroup;
	
	public UnityEngine.Transform fxSourceContainer;
	
	[Header("Music files")]
	public AudioSource menuMusic;
	public AudioSource boardMusic;
	public AudioSource battleMusic;
	
	/// <summary>
	/// nextMusic waits in this slot until playingMusic has faded out and been cleared to null.
	/// </summary>
	AudioSource playingMusic;
	AudioSource nextMusic;
	
	public float fadeInDuration;
	public float fadeOutDuration;
	bool fadingOut = false;
	bool fadingIn = false;
	float fadeElapsed;
	
	public void UpdateVolumes()
	{
		// Maps a setting to a mixer level in decibels along a cubic curve: 1 gives 0, 0 gives -80,
		// and 0.5 gives -80 * 0.125 = -10.
		musicAudioGroup.audioMixer.SetFloat( "MusicVolume", -80 * Mathf.Pow( ( 1 - Settings.volumeMusic ), 3 ) );
		fxAudioGroup.audioMixer.SetFloat( "FXVolume", -80 * Mathf.Pow( ( 1 - Settings.volumeFX ), 3 ) );
	}
	
	void OnEnable()
	{
		PlayMusic( Music.MAIN_MENU );
	}
	
	void Start()
	{
		UpdateVolumes();
	}
	
	public int PlayingFXCount()
	{
		int playingCount = 0;
		for (int i = 0; i < fxSourceContainer.childCount; ++i)
		{
			AudioSource source = fxSourceContainer.GetChild(i).GetComponent<AudioSource>();
			if( source != null &&  source.isPlaying )
				++playingCount;
		}
		
		// Effects still loading count as playing, so callers see them before they start.
		playingCount += pendingFX.Count;
		
		return playingCount;
	}
	
	public void PlayMusic( Music music )
	{
		switch( music )
		{
			case Music.MAIN_MENU:
				nextMusic = menuMusic;
				break;
				
			case Music.BOARD:
				nextMusic = boardMusic;
				break;
			
			case Music.BATTLE:
				nextMusic = battleMusic;
				break;
		}
		
		// Asking for the track that is already playing does nothing, unless it is fading out; in
		// that case it stays queued and restarts after the fade ends.
		if( nextMusic == playingMusic && fadingOut == false )
			nextMusic = null;
		else
		{
			//	Don't do cross fade
			if( playingMusic != null && fadingOut == false )
			{
				fadingOut = true;
				fadingIn = false;
				// Starting fadeElapsed from the current volume turns an interrupted fade-in
				// smoothly into a fade-out: volume 0.6 with fadeOutDuration 2 gives 0.8 s, so
				// percent is 0.4 and the volume stays at 0.6.
				fadeElapsed = ( 1 - playingMusic.volume ) * fadeOutDuration;
			}
		}
		
		// Running Update now starts nextMusic in this frame when nothing is playing, instead of
		// waiting for the next frame.
		Update();
		UpdateVolumes();
	}
	
	public void PlayFX( string name )
	{
		AsyncOperationRef asyncRef = new AsyncOperationRef( Resources.LoadAsync<AudioClip>( "audio/" + name ) );
		
		pendingFX[ name ] = asyncRef;
	}
	
	public void PlayFX( FX fx )
	{
		PlayFX( fx.ToString() );
	}
	
	public void PlayBundleFX( string name, string bundle )
	{
		Debug.Log("Playing bundle FX " + bundle + "/" + name);
		
		// Bundle effects are played straight from the callback and never enter pendingFX, so
		// PlayingFXCount does not count them while they load.
		AssetManager.GetAssetFromBundleAsync< AudioClip >( bundle, name, (fx) => { Play( fx ); return; } );
	}
	
	void Play(AudioClip clip)
	{
		if( clip == null )
			return;
		
		GameObject soundObject = new GameObject();
		AudioSource fxSource = soundObject.AddComponent<AudioSource>();
		fxSource.clip = clip;
		fxSource.outputAudioMixerGroup = fxAudioGroup;
		
		soundObject.transform.SetParent( fxSourceContainer, false );
		soundObject.name = clip.name;
		
		fxSource.Play();
	}

	IEnumerator LoadLoopingSoundResource(Transform container, string name, System.Action<AudioSource> callback = null)
	{
		ResourceRequest clip = Resources.LoadAsync<AudioClip>("audio/" + name);
		yield return clip;

		PlayLoopingSound(container, clip.asset as AudioClip, callback);
	}

	void PlayLoopingSound(Transform container, AudioClip clip, System.Action<AudioSource> callback = null)
	{
		// stop and erase the currently playing fx, if any
		AudioSource fx = container.GetComponent<AudioSource>();
		if(fx != null) {
			Destroy(fx);
		}

		// create the new looping fx
		fx = container.gameObject.AddComponent<AudioSource>();
		fx.clip = clip;
		fx.outputAudioMixerGroup = fxAudioGroup;
		fx.loop = true;
		fx.Play();

		// return started fx
		if(callback != null) {
			callback(fx);
		}
	}

	/// <summary>
	/// Plays the looping sound.
	/// </summary>
	public void PlayLoopingSound(Transform container, string name, string bundle = null, System.Action<AudioSource> callback = null)
	{
		if(container == null) {
			Debug.LogError("Destination for looping FX is required, null received!");
			return;
		}

		// stop and erase old fx, if any
		AudioSource fx = container.GetComponent<AudioSource>();
		if(fx != null) {
			Destroy(fx);
		}

		// load new fx from bundle or local
		if(bundle == null) {
			StartCoroutine(LoadLoopingSoundResource(container, name, callback));
		} else {
			AssetManager.GetAssetFromBundleAsync< AudioClip >( bundle, name, (clip) => { PlayLoopingSound(container, clip, callback); return; } );
		}
	}

	void Update()
	{
		//	Remove all fx sources that finish playing
		for (int i = 0; i < fxSourceContainer.childCount; ++i)
		{
			// Destroy is deferred to the end of the frame, so removing children here does not
			// shift the indices this loop walks.
			AudioSource fx = fxSourceContainer.GetChild(i).GetComponent<AudioSource>();
			if( fx != null && fx.isPlaying == false )
				Destroy( fx.gameObject );
		}
		
		List<string> removedFX = null;
		foreach( var fxPair in pendingFX )
		{
			AsyncOperationRef asyncRef = fxPair.Value;
			AsyncOperation asyncOperation = null;
			
			if( asyncRef.resourceRequest != null )
			{
				asyncOperation = asyncRef.resourceRequest;
			}
			if( asyncRef.assetBundleRequest != null )
			{
				asyncOperation = asyncRef.assetBundleRequest;
			}
			// A preloaded clip plays at once; otherwise the request must be done. A missing clip
			// is logged but still removed, so it is not checked again every frame.
			if( fxPair.Value.audioClip != null || ( asyncOperation != null && asyncOperation.isDone ) )
			{
				AudioClip FX = fxPair.Value.audioClip;
				if( FX == null )
					FX = ( asyncRef.resourceRequest != null? asyncRef.resourceRequest.asset : asyncRef.assetBundleRequest.asset ) as AudioClip;
				
				if( FX != null )
					Play( FX );
				else
					Debug.LogError( "Audio " + fxPair.Key + " not found" );
				
				if( removedFX == null )
					removedFX = new List<string>();
				removedFX.Add( fxPair.Key );
			}
		}
		
		if( removedFX != null )
			removedFX.ForEach( ( key ) => { pendingFX.Remove( key ); } );
			
		//	Handle fade between two music tracks
		if( fadingIn || fadingOut )
		{
			if( playingMusic )
			{
				fadeElapsed += Time.deltaTime;
				float percent = Mathf.Clamp01( fadeElapsed / ( fadingIn ? fadeInDuration : fadeOutDuration ) );
				playingMusic.volume = fadingOut ? 1 - percent : percent;

				if( percent == 1 )
				{
					if( fadingOut )
					{
						playingMusic.Stop();
						playingMusic = null;
					}
					
					fadingIn = fadingOut = false;
				}
			}
		}

		if( playingMusic == null && nextMusic != null )
		{
			fadingIn = true;
			fadeElapsed = 0;
			playingMusic = nextMusic;
			nextMusic = null;
			playingMusic.volume = 0;
			playingMusic.Play();
		}
	}
}
