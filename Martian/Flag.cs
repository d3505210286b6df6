/* -------------------------------------------------------
TOP DOWN CAR RACING MULTIPLAYER GAME 2020
--------------------------------------------------------*/

using UnityEngine;


namespace Martian
{
    /// <summary>
    /// A capture-the-flag flag that rests at its base, follows the PlayerEntity carrying it, and
    /// goes back to base whenever it is dropped or the carry timer runs out.
    /// </summary>
    public class Flag : MonoBehaviour
    {
        public TeamName teamName;

        /// <summary>
        /// Lower-case team name, used in log and inform messages and to find the camera child named
        /// "carryFlag-" plus this name.
        /// </summary>
        [HideInInspector] public string teamNameTxt;



        GameObject homeBase;

        public GameObject icon;

        /// <summary>
        /// The current carrier, or null while the flag is at base; isAttachedToPentity is derived
        /// from it.
        /// </summary>
        [HideInInspector] public PlayerEntity ownerPentity;
        [HideInInspector] public Transform tf;

        Game g;
        Transform startTrans;


        public bool isAttachedToPentity
        {
            get
            {
                return ownerPentity != null;
            }
        }





        [HideInInspector] public bool attachedToBase;

        /// <summary>
        /// Compared against cUpForGrabs, which adds up fixedDeltaTime, so this is a limit of 200
        /// seconds of carrying.
        /// </summary>
        int deliverTimout = 200;
        /// <summary>
        /// A carried flag's scale is the start scale times this value, so a start scale of 2
        /// becomes 1.
        /// </summary>
        public float grabScaleCoef = 0.5f;

        [SerializeField] MeshRenderer clothRenderer;
        Material clothMaterial;
        GameObject trailFX;
        bool hideTrailWhileGrabbed = true; //if false get very ugly long rope radiating from flag


        void Awake()
        {
            g = Game.s;
            cam = Camera.main;

            tf = transform;
            teamNameTxt = teamName.ToString().ToLower();
            grabCol = GetComponent<Collider>();

            clothMaterial = clothRenderer.material;

            // startTrans is the pose that attachToBase restores: position, rotation and local
            // scale.
            startTrans = tf.Copy();


            // trailFX is only set when a child named "Trail" exists.
            if (tf.Find("Trail") != null) trailFX = tf.Find("Trail").gameObject;

            homeBase = tf.root.gameObject;
        }




        void Start()
        {
            // Runs after Awake, because attachToBase needs startTrans, clothMaterial and the
            // collider set up there.
            attachToBase("Start()");
        }


        /// <summary>
        /// Only the return position changes; rotation and scale still come from startTrans as set
        /// in Awake.
        /// </summary>
        public void updateStartPos()
        {
            startTrans.position = tf.position;
        }


        //*** DROPPING FLAG  ***//
        float cUpForGrabs;




        /// <summary>
        /// The timer runs only while the flag is carried and its grab collider is off, which
        /// attachTo sets up; the drop call then clears the carrier, so the timer stops until the
        /// next grab.
        /// </summary>
        void FixedUpdate()
        {
            if (ownerPentity != null && !grabCol.enabled)
            {
                cUpForGrabs = cUpForGrabs + Time.fixedDeltaTime;
                if (cUpForGrabs > deliverTimout)
                {
                    if (g.hasClient && ownerPentity.player.enemyTeamName == g.client.enemyTeamName)
                    {
                        g.inform(ownerPentity.player.enemyTeamName + " Flag has Returned To Base!");
                    }

                    if (ownerPentity.player.isClient)
                    {
                        //tell the client player owner not quick enough
                        Invoke("informDeliverTimeout", 2f);
                    }
                    drop("Deliver Timeout");
                }
            }
        }



        void informDeliverTimeout()
        {
            g.inform("You failed to deliver the Flag within " + deliverTimout + " seconds!");
        }



        Collider grabCol;
        Camera cam;

        /// <summary>
        /// Runs after the carrier has moved this frame: it copies the carrier's pose, then shifts
        /// by flagPos in the carrier's local axes, since Translate defaults to local space.
        /// </summary>
        void LateUpdate()
        {
            if (Game.arenaMode != ArenaMode.CaptureTheFlag) return;

            if (ownerPentity)
            {
                tf.position = ownerPentity.tf.position;
                tf.rotation = ownerPentity.tf.rotation;
                tf.Translate(ownerPentity.flagPos);

                //*** camMode cockpit raises the flag way off in the sky
                if (ownerPentity.player.isClient && CarCam.s.viewModeCockpit) tf.Translate(0, 10, 0);
            }
        }



        ///**** FLAG -> PENTITIY  /// doesnt need to be a player if you are carry flag                           
        public void attachTo(PlayerEntity pentity, string cause)
        {
            // Grabbing again by the same carrier does nothing; a different carrier first causes a
            // drop, which sends the flag to base, before the new carrier takes it.
            db.log(teamNameTxt + " FLAG: attachTo: " + pentity.player.nickname + "  CAUSE: " + cause);

            if (isAttachedToPentity)
            {
                if (ownerPentity == pentity)
                {
                    db.log("OOPS! Already attached to: " + pentity.player.nickname);
                    return; //already grabbed it
                }
                else drop("Flag>AttachTo(): Replacing Current Owner: " + ownerPentity.player.nickname + " CAUSE: " + cause);
            }


            string m = pentity.player.nickname + " grabbed " + teamNameTxt + " flag!";
            g.inform(m, 1f);

            ownerPentity = pentity;
            attachedToBase = false;

            // Each new carry gets the full delivery time.
            cUpForGrabs = 0;

            // A disabled collider stops further grabs and starts the FixedUpdate timer.
            grabCol.enabled = false;

            pentity.flagAttached = this;

            // Scaling from the start scale, not the current one, keeps repeated grabs from
            // shrinking the flag further.
            tf.localScale = startTrans.localScale * grabScaleCoef; //shrink thieved flag


            if (pentity.player.isClient)
            {
                //*** VISUAL BG FLAG INDICATOR for CLIENT PLAYER SOLDIER
                if (pentity.player.soldier)
                {
                    cam.transform.Find("carryFlag-" + teamNameTxt).gameObject.SetActive(true);
                }
                else   //*** VEHICLE client grabbed flag - some semi transparent
                {
                    clothMaterial.color = new Color(clothMaterial.color.r, clothMaterial.color.g, clothMaterial.color.b, 0.2f);
                }



                if (hideTrailWhileGrabbed)
                    trailFX.SetActive(false);
            }
            else  //*******  FOR OTHER PLAYERS (NOT LOCAL CLIENT PLAYER)
            {
                //*** semitransparent for other players
                clothMaterial.color = new Color(clothMaterial.color.r, clothMaterial.color.g, clothMaterial.color.b, 0.2f);

                if (hideTrailWhileGrabbed)
                    trailFX.SetActive(false);
            }


            // The icon is hidden only when the local client is the carrier.
            icon.SetActive(!pentity.player.isClient);

            /// ****** CLIENT MODE 
            if (ownerPentity.player.isClient)
            {
                //*** VISUAL BG FLAG INDICATOR for CLIENT PLAYER SOLDIER
                if (ownerPentity.player.soldier)
                {
                    cam.transform.Find("carryFlag-" + teamNameTxt).gameObject.SetActive(true);
                }


                //*** Calling Server with the Grab Flag
                if (Game.isMultiplayer)
                {
                    // The server is only told about grabs made by the local client, and only in
                    // multiplayer.
                    ownerPentity.player.netPlayer.grabFlag(teamNameTxt);
                }
            }


        }



        /// <summary>
        /// If the flag is carried, drop clears the carrier and calls this method again; that nested
        /// call finishes first, then this one applies the same base state a second time.
        /// </summary>
        public void attachToBase(string cause)
        {
            db.log(teamNameTxt + " FLAG AttachToBase: " + homeBase.name + " CAUSE: " + cause);
            if (isAttachedToPentity)
            {
                drop("Dropping from player and Attaching to Base because: " + cause);
            }

            icon.SetActive(true);

            if (hideTrailWhileGrabbed)
                trailFX.SetActive(true);



            // Restores full opacity and keeps the cloth's RGB, undoing the 0.2 alpha set in
            // attachTo.
            clothMaterial.color = new Color(clothMaterial.color.r, clothMaterial.color.g, clothMaterial.color.b, 1);

            attachedToBase = true;
            tf.position = startTrans.position;
            tf.rotation = startTrans.rotation;

            tf.localScale = startTrans.localScale;
            // Turning the collider back on lets the flag be grabbed and stops the timer condition
            // in FixedUpdate.
            GetComponent<Collider>().enabled = true;
        }



        public void drop(string cause)
        {

            // The null-conditional reads keep this log line working when there is no carrier.
            db.log(teamName + "Flag Drop from owner: " + ownerPentity?.player?.nickname + "  CAUSE: " + cause);

            if (ownerPentity != null)
            {

                ownerPentity.flagAttached = null;

                ownerPentity.prevFlagDroppedTime = Time.time;
                if (ownerPentity.player.isClient)
                {
                    if (ownerPentity.player.soldier)
                    {
                        cam.transform.Find("carryFlag-" + teamNameTxt).gameObject.SetActive(false);
                    }

                    //*** CALLING SERVER with Drop
                    if (Game.isMultiplayer)
                    {
                        ownerPentity.player.netPlayer.dropFlag(teamNameTxt);
                    }
                }

                // The carrier must be cleared before attachToBase runs, or attachToBase would call
                // drop again and the two would call each other without end.
                ownerPentity = null;
            }



            attachToBase("AttachToBase: " + cause);
        }

    }
}
