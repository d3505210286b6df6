// Stand-in for Unity's UI, events, event system and web requests (real HTTP through HttpClient).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object; Unity's SetSelectedGameObject also sends deselect and select
        /// events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public int characterLimit;
        string _text = "";

        /// <summary>Setting the text truncates it to characterLimit and fires onValueChanged when it changed.</summary>
        public string text
        {
            get { return _text; }
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Slider : Selectable
    {
        /// <summary>
        /// A plain field here; Unity's Slider.value clamps to its minimum and maximum and fires
        /// onValueChanged, and this stub does neither.
        /// </summary>
        public float value;
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        int _value;

        public int value
        {
            get { return _value; }
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
    }

    /// <summary>A request sent through HttpClient; finished when its task completes.</summary>
    internal sealed class HttpCall
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Task task;
        public string error;
        public byte[] bytes = new byte[0];

        public void Start(HttpRequestMessage request)
        {
            task = Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await client.SendAsync(request);
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                catch (Exception e)
                {
                    error = e.InnerException?.Message ?? e.Message;
                }
            });
        }

        public bool isDone => task != null && task.IsCompleted;
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly HttpCall call = new HttpCall();

        public WWW(string url)
        {
            call.Start(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public bool isDone => call.isDone;
        public string error => isDone ? call.error : null;
        /// <summary>
        /// Jumps from 0 to 1 when the request completes; Unity reports fractional progress while
        /// downloading.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public int bytesDownloaded => isDone ? call.bytes.Length : 0;
        public byte[] bytes => isDone ? call.bytes : new byte[0];
        public override bool keepWaiting => !isDone;
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal HttpCall call;
        public string text => Encoding.UTF8.GetString(call.bytes);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        readonly HttpCall call = new HttpCall();
        readonly HttpRequestMessage request;

        UnityWebRequest(HttpRequestMessage request)
        {
            this.request = request;
            url = request.RequestUri.ToString();
            downloadHandler = new DownloadHandler { call = call };
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public bool isDone => call.isDone;
        public string error => isDone ? call.error : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new FormUrlEncodedContent(formData.fields) };
            return new UnityWebRequest(message);
        }

        /// <summary>
        /// Headers that HttpRequestMessage.Headers refuses, such as Content-Type, are dropped
        /// silently here, while Unity's SetRequestHeader sets Content-Type on the request.
        /// </summary>
        public void SetRequestHeader(string name, string value) => request.Headers.TryAddWithoutValidation(name, value);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            call.Start(request);
            return new UnityWebRequestAsyncOperation { done = () => call.isDone };
        }

        public void Dispose() => request.Dispose();
    }
}
