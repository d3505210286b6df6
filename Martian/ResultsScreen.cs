/*
 * Holds the results panel, its row container and the row prefab that GameManager.showResults
 * fills, all reached through s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Martian
{
    public class ResultsScreen : MonoBehaviour
    {
        public static ResultsScreen s;

        public GameObject mainPanel;
        public Transform playerResultsParentTF;
        public Text rowPrefab;

        void Awake()
        {
            s = this;
        }
    }
}
