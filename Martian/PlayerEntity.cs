using UnityEngine;

namespace Martian
{
    /// <summary>The body a player moves: its speed per fixed step, health and carried flag.</summary>
    public class PlayerEntity : MonoBehaviour
    {
        [System.NonSerialized] public Player player;
        [System.NonSerialized] public Transform tf;
        [System.NonSerialized] public float curVelMag;
        [System.NonSerialized] public Flag flagAttached;
        [System.NonSerialized] public float prevFlagDroppedTime = float.NegativeInfinity;

        public Vector3 flagPos = new Vector3(0, 2, 0);
        public float health = 100f;
        public float maxHealth = 100f;
        public float flagRegrabDelay = 3f;

        Vector3 lastPos;

        public bool hasPlayer => player != null;

        void Awake()
        {
            tf = transform;
            player = GetComponent<Player>();
            lastPos = tf.position;
        }

        void FixedUpdate()
        {
            curVelMag = Vector3.Distance(tf.position, lastPos) / Time.fixedDeltaTime;
            lastPos = tf.position;
        }

        /// <summary>The local player touching the enemy team's flag grabs it, though not again right after dropping one.</summary>
        void OnTriggerEnter(Collider other)
        {
            Flag flag = other.GetComponent<Flag>();
            if (flag && player.isClient && flag.teamName == player.enemyTeamName && Time.time - prevFlagDroppedTime > flagRegrabDelay)
                flag.attachTo(this, "OnTriggerEnter");
        }

        /// <summary>Negative amounts are damage; health stays between 0 and maxHealth.</summary>
        public void addHealth(float amount)
        {
            health = Mathf.Clamp(health + amount, 0, maxHealth);
        }
    }
}
