/*
 * Registers a click handler on the attached Button and calls init from Update while inited is
 * false; both method bodies are empty.
 */
using Extensions;
using Martian;
using UnityEngine;
using UnityEngine.UI;

namespace Martian
{
	public class uiColorBtn : MonoBehaviour
	{
		public int colorID;

		Button btn;

		bool inited = false;

		void Start()
		{
			btn = GetComponent<Button>();
			btn.onClick.AddListener(clicked);
		}

		void Update()
		{
			if (inited == false)
				init();
		}

		void init()
		{
		}

		void clicked()
		{
		}
	}
}
