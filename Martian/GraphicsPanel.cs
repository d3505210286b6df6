/*
 * Drives a graphics options panel whose child buttons each switch one rendering feature on or off
 * and save that choice in PlayerPrefs. Start turns every child of toggleBtnsContainer into a
 * ToggleBtn, using the button's GameObject name to choose what it controls. AfterStart runs once
 * the Optimizer reports it has started, and then applies either the saved choices or all-on
 * defaults. Until the player first presses a toggle, getPref reads every option as on. After that
 * first press, the stored values are used and the Optimizer stops managing shadows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Martian;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using System;
using LuxWater;

namespace Martian
{
public class GraphicsPanel : MonoBehaviour
{
	/// <summary>
	/// Singleton handle, assigned in Awake.
	/// </summary>
	public static GraphicsPanel s;

	public GameObject panel;

	public Transform toggleBtnsContainer;

	public Button btnContinue;

	[System.NonSerialized] public UnityEvent OnClose = new UnityEvent();

	/// <summary>
	/// Assigning isOn also saves 1 or 0 under "GraphicsPanel." plus name, and writes ON or OFF into
	/// the button's child "Val" Text.
	/// </summary>
	public struct ToggleBtn
	{
		public Button btn;
		public string name;
		bool _isOn;
		public bool isOn
		{
			get { return _isOn; }
			set
			{
				_isOn = value;
				PlayerPrefs.SetInt("GraphicsPanel." + name, _isOn ? 1 : 0);
				btn.transform.Find("Val").GetComponent<Text>().text = _isOn ? "ON" : "OFF";
			}
		}
	}

	public List<ToggleBtn> toggleBtns = new List<ToggleBtn>();
	[System.NonSerialized]
	public bool clientHasUsedGraphicsPanel;

	Optimizer optimizer;
	ReflectionProbe[] refProbes;

	/// <summary>
	/// Captured in Start before any toggle changes it, so Shadows can be restored to this distance
	/// when switched back on.
	/// </summary>
	float origShadowDist;

	/// <summary>
	/// Read per scene name, and consulted only by the Trees branch while that button is hidden.
	/// </summary>
	string roomOptionTreesEnabled;

	void Awake()
	{
		s = this;

		btnContinue.onClick.AddListener(() =>
		{
			OnClose.Invoke();
		});

		roomOptionTreesEnabled = PlayerPrefs.GetString("RoomOption-TreesEnabled-" + SceneManager.GetActiveScene().name);
		print("roomOptionTreesEnabled = " + roomOptionTreesEnabled);
	}

	void Start()
	{
		optimizer = Optimizer.s;
		origShadowDist = QualitySettings.shadowDistance; //	 what it should be when "toggle on"

		refProbes = FindObjectsOfType<ReflectionProbe>();

		// Restoring the used flag here, before the buttons exist, lets AfterStart read saved
		// values rather than defaults.
		if (PlayerPrefs.GetInt("UsedGraphicsPanel") == 1)
			doClientUsedGraphicsPanel();


		// Each child needs a Button component, and its GameObject name must match a case in
		// setPref; other names only save the state and show ON or OFF.
		foreach (Transform t in toggleBtnsContainer)
		{
			ToggleBtn toggleBtn = new ToggleBtn();
			toggleBtn.btn = t.GetComponent<Button>();
			toggleBtn.name = toggleBtn.btn.name;
			toggleBtn.btn.onClick.AddListener(() => togglePref(toggleBtn));
			toggleBtns.Add(toggleBtn);
		}


		// Deferred until the Optimizer has started because setPref reads its terrain, water
		// objects and detail density.
		optimizer.OnOptimizerStarted.AddListener(AfterStart);
	}

	void AfterStart()
	{
		// When graphics control is disabled in the pause menu, nothing is applied and the scene
		// keeps the Optimizer's settings.
		if (PauseMenuPanel.s.graphicsControlEnabled)
			foreach (var item in toggleBtns)
			{
				setPref(item, clientHasUsedGraphicsPanel ? getPref(item) : true);
			}
	}

	void doClientUsedGraphicsPanel()
	{
		clientHasUsedGraphicsPanel = true;

		PlayerPrefs.SetInt("UsedGraphicsPanel", 1);

		optimizer.optimizeShadows = false;  // since we will be controlling shadowDist manually
	}

	void togglePref(ToggleBtn toggleBtn)
	{
		// The first press on any toggle marks the panel as used, so from then on each option reads
		// its own saved value.
		setPref(toggleBtn, !getPref(toggleBtn));

		if (!clientHasUsedGraphicsPanel)
			doClientUsedGraphicsPanel();
	}

	void setPref(ToggleBtn toggleBtn, bool toggle)
	{
		toggleBtn.isOn = toggle;

		switch (toggleBtn.name)
		{
			case "Shadows":
				{
					// Off uses a shadow distance of 1, and on restores the distance captured in
					// Start.
					QualitySettings.shadowDistance = (toggle ? origShadowDist : 1);

					if (toggle)
						QualitySettings.SetQualityLevel(4);

				}
				break;
			case "Trees":
				{
					if (optimizer.t)
					{
						// When the Trees button is hidden, the room option decides: empty or
						// "true" draws trees, "false" hides them, and any other value falls back
						// to the toggle.
						if (toggleBtn.btn.gameObject.activeInHierarchy) {
							optimizer.t.drawTreesAndFoliage = toggle;
						} else {
							if (string.IsNullOrEmpty(roomOptionTreesEnabled) || roomOptionTreesEnabled == "true") {
								optimizer.t.drawTreesAndFoliage = true;
							} else if (roomOptionTreesEnabled == "false") {
								optimizer.t.drawTreesAndFoliage = false;
							} else {
								optimizer.t.drawTreesAndFoliage = toggle;
							}
						}
					}
				}
				break;
			case "Details":
				{
					if (optimizer.t)
						optimizer.t.detailObjectDensity = (toggle ? optimizer.maxDetailObjectDensity : 0);
				}
				break;
			case "Reflections":
				{
					optimizer.enableRefProbes(toggle);
				}
				break;
			case "HD Water":
				{
					// Advanced and simple water are kept opposite, so exactly one shows when both
					// exist.
					if (optimizer.advancedWater)
					{
						optimizer.advancedWater.SetActive(toggle);
					}

					if (optimizer.simpleWater)
						optimizer.simpleWater.SetActive(!toggle);

				}
				break;
			case "Ripples":
				{

					if (GameManager.s.cam.GetComponent<LuxWater_ProjectorRenderer>())
					{
						GameManager.s.cam.GetComponent<LuxWater_ProjectorRenderer>().enabled = toggle;
					}
				}
				break;
			default:
				{
					break;
				}
		}
	}

	bool getPref(ToggleBtn toggleBtn)
	{
		// Returns true for every option until the panel has been used, so a fresh player starts
		// with everything on.
		return clientHasUsedGraphicsPanel == false || (PlayerPrefs.GetInt("GraphicsPanel." + toggleBtn.name) == 1);
	}
}
}
