/*
 * Keeps one persistent UI manager that instantiates scene, popup and sub-item prefabs from
 * Resources under a lazily created root object. Popups are tracked on a stack, so closing normally
 * removes the topmost one. A running sort-order counter hands out increasing canvas orders, and
 * each close steps it back by one. SetCanvas is where that counter is consumed, and Clear and Init
 * tear down the tracked UI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Obriren.UI;

public class UiManager : MonoBehaviour
{
    private GameObject _root;
    /// <summary>
    /// Holds the next sorting order for sorted canvases; it starts at 1 so they draw above unsorted
    /// canvases, which are set to 0.
    /// </summary>
    private int _order = 1;
    private Stack<UiPopup> _popupStack = new();

    public UiScene SceneUI { get; private set; }
    
    public GameObject Root {
        get {
            // The root is recreated if it has been destroyed, because Unity's overloaded null
            // check treats a destroyed object as null.
            if (_root == null) {
                _root = new GameObject {name = "@UI_Root"};
            }

            return _root;
        }
    }

    public static UiManager Instance { get; private set; }

    /// <summary>
    /// A second instance destroys its own GameObject, so only the first one survives scene loads.
    /// </summary>
    void Awake() {
        if (Instance == null) {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        } else {
            Destroy(gameObject);
        }
    }

    public void SetCanvas(GameObject go, bool sort = true) {
        Canvas canvas = go.GetOrAddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;

        if (sort) {
            canvas.sortingOrder = _order;
            _order++;
        } else {
            canvas.sortingOrder = 0;
        }
    }
    
    public T ShowSceneUI<T>(string name = null) where T : UiScene {
        if (string.IsNullOrEmpty(name))
            name = typeof(T).Name;
        GameObject go = Instantiate(Resources.Load<GameObject>($"UI/Prefabs/Scene/{name}"), Root.transform);
        var scene = go.GetOrAddComponent<T>();
        SceneUI = scene;

        return scene;
    }

    public T ShowPopupUI<T>(string name = null, Transform parent = null) where T : UiPopup {
        if (string.IsNullOrEmpty(name)) 
            name = typeof(T).Name;
        GameObject prefab = Resources.Load<GameObject>($"UI/Prefabs/Popup/{name}");
        GameObject go = Instantiate(prefab, Root.transform);
        T popup = go.GetOrAddComponent<T>();
        // The popup is pushed before any reparenting, so stack order is creation order whatever
        // the parent.
        _popupStack.Push(popup);
        
        if (parent != null) {
            go.transform.SetParent(parent);
        }

        return popup;
    }
    
    public T MakeSubItem<T>(Transform parent = null, string name = null) where T : UiBase {
        if(string.IsNullOrEmpty(name))
            name = typeof(T).Name;
        GameObject prefab = Resources.Load<GameObject>($"UI/Prefabs/SubItem/{name}");
        GameObject go = Instantiate(prefab);

        if(parent != null)
            go.transform.SetParent(parent);
        go.transform.localScale = Vector3.one;
        go.transform.localPosition = prefab.transform.position;
        
        return go.GetComponent<T>();
    }

    public T PeekPopupUI<T>() where T : UiPopup {
        if (_popupStack.Count == 0)
            return null;

        // Returns null if the top popup is not a T.
        return _popupStack.Peek() as T;
    }

    public void ClosePopupUI(UiPopup popup) {
        if (_popupStack.Count == 0) {
            return;
        }

        // Only the topmost popup may be closed this way; any other popup is left open and the
        // failure is logged.
        if (_popupStack.Peek() != popup) {
            Debug.Log("Close Popup Failed!");
            return;
        }
        
        ClosePopupUI();
    }

    // 현재 열려있는 Popup UI를 닫음.
    public void ClosePopupUI() {
        if (_popupStack.Count == 0)
            return;

        var targetUI = _popupStack.Pop();
        Destroy(targetUI.gameObject);
        _order--;
    }
    
    public void CloseSpecificPopupUI(UiPopup popup) {
        if(_popupStack.Count == 0 || popup == null)
            return;
        
        // Copying a Stack lists it top first, and reversing gives bottom first, so pushing the
        // items back restores the order. With stack A, B, C (C on top), the list becomes A, B, C;
        // removing B leaves A, C, and C is on top again.
        var tempStack = new List<UiPopup>(_popupStack);
        tempStack.Reverse();
        
        if (!tempStack.Contains(popup)) {
            Debug.Log("Close Specific Popup Failed!");
            return;
        }

        tempStack.Remove(popup);
        Destroy(popup.gameObject);
        _order--;

        _popupStack.Clear();
        foreach (var ui in tempStack) {
            _popupStack.Push(ui);
        }
    }
    
    public void CloseAllPopupUI() {
        while (_popupStack.Count > 0) {
            ClosePopupUI();
        }
    }

    public void Clear() {
        CloseAllPopupUI();
        SceneUI = null;
    }

    public void Init() {
        
        _order = 1;

        while (_popupStack.Count > 0) {
            UiPopup popup = _popupStack.Pop();
            if (popup == null)
                continue;
            Destroy(popup);
        }

        if (SceneUI != null) {
            Destroy(SceneUI);
        }

        SceneUI = null;
    }
}
