/*
 * Base for statues that appear at a random free point in SpawnRect, track the closest character
 * inside their trigger and remove themselves after DestroyTime. Init must run first: it hides the
 * object, assigns an ID and starts two coroutines on CoroutineManager. One finds a free spot and
 * then activates the statue. The other waits DestroyTime, then spawns a replacement, unregisters
 * the statue and destroys it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Room;
using Room.World_;

public abstract class Statue : MonoBehaviour
{
    [SerializeField]
    private CircleCollider2D _collider;
    public CircleCollider2D Collider
    {
        get
        {
            return _collider;
        }
    }

    [SerializeField]
    private int _resourceID;
    public int ResourceID
    {
        get
        {
            return _resourceID;
        }
    }

    [SerializeField]
    private float _respawnTime = 30f;
    public float RespawnTime
    {
        get
        {
            return _respawnTime;
        }
    }

    [SerializeField]
    private float _destroyTime = 180f;
    public float DestroyTime
    {
        get
        {
            return _destroyTime;
        }
    }

    public Character Target
    {
        get;
        protected set;
    }



    [SerializeField]
    private Rect _spawnRect = new Rect(0f, 0f, 389.12f, 389.12f);
    public Rect SpawnRect
    {
        get
        {
            return _spawnRect;
        }
    }

    /// <summary>
    /// The list holds whatever GetComponent returns. A repeated enter adds a duplicate, and each
    /// exit removes one entry.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D collision)
    {
        players.AddLast(collision.gameObject.GetComponent<Character>());
    }
    private void OnTriggerExit2D(Collider2D collision)
    {
        players.Remove(collision.gameObject.GetComponent<Character>());
    }

    public int ID
    {
        get;
        private set;
    }

    protected LinkedList<Character> players;
    /// <summary>
    /// Shared by all Statue subclasses, so IDs are unique across statue kinds.
    /// </summary>
    private static int nextID = 0;
    public static int GenerateID
    {
        get
        {
            return nextID++;
        }
    }
    public void Init(Action<Statue> onInitialized)
    {
        // Coroutines are started on CoroutineManager because this object is deactivated next, and
        // Unity does not run coroutines on an inactive object.
        CoroutineManager.Instance.StartCoroutine(DestroyCoroutine());
        players = new LinkedList<Character>();
        gameObject.SetActive(false);
        ID = GenerateID;
        CoroutineManager.Instance.StartCoroutine(InitializationCoroutine(onInitialized));
    }
    private IEnumerator InitializationCoroutine(Action<Statue> onInitialized)
    {
        yield return null;
        Vector2 pos;
        do
        {
            pos.x = UnityEngine.Random.Range(SpawnRect.x, SpawnRect.x + SpawnRect.width);
            pos.y = UnityEngine.Random.Range(SpawnRect.y, SpawnRect.y + SpawnRect.height);
            yield return null;
        } while (World.HasAnyCollision(pos, Collider.radius));
        transform.position = pos;
        gameObject.SetActive(true);
        OnInitialized();
        onInitialized?.Invoke(this);
    }

    protected virtual void OnInitialized() { }


    private void Update()
    {
        Character target = GetTheClosest();
        // A message goes out only on a change, including to or from no target, which is sent as
        // −1.
        if (!Equals(Target, target))
        {
            Target = target;
            Server.SendStatueChangeTarget(ID, Target?.ID ?? -1);
        }
    }

    protected Character GetTheClosest()
    {
        Character result = null;
        float minDistance = float.PositiveInfinity;
        foreach (Character character in players)
        {
            // Squared distance keeps the same ordering without a square root.
            float sqrDistance = (character.transform.position - transform.position).sqrMagnitude;
            if (sqrDistance < minDistance)
            {
                result = character;
                minDistance = sqrDistance;
            }
        }
        return result;
    }

    private void Destroy()
    {
        // The replacement is always the first entry of NetworkResources.Statues, whatever this
        // statue's kind.
        Server.SpawnStatue(NetworkResources.Statues[0]);
        World.Statues.Remove(ID);
        Server.SendDestroyStatue(ID);
        // This call is UnityEngine.Object.Destroy, not the private parameterless method.
        Destroy(gameObject);
    }
    private IEnumerator DestroyCoroutine()
    {
        yield return new WaitForSeconds(DestroyTime);
        Destroy();
    }
}
