/*
 * Shows the player's received news one item at a time, with arrow buttons and a row of toggles,
 * one per item. Init matches a reusable pool of toggle objects to the news count. It then opens
 * the first item not yet in the player's shown-news cache, or the first item if all have been
 * seen. Every navigation goes through UpdateNews, which highlights the matching toggle, fills the
 * texts, scrolls back to the top and records the item as shown.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Collections;
using System.IO;
using System;
using UnityEngine.Events;

public class NewsLetterWindow : Window 
{
	public GameObject rightButton;
	public GameObject leftButton;
	public Text newsName;
	public Text newsMessage;
	public Image newsImage;
	public GridBuilder toggleGridBuilder;
	public GameObject newsTogglePrefab;
	public MyFuckingScroll newsScroll;

    private int currentNews;
    public List<NewsToggle> toggles = new List<NewsToggle>();
    public List<Player.News> recievedNews = new List<Player.News>();

    public void Init()
    {
        recievedNews = Player.Instance.news;
        // The pool only grows: extra toggles are hidden, not destroyed, so toggle i always maps to
        // news item i.
        if (toggles.Count != recievedNews.Count)
        {
            // The toggle row is hidden when there is one item or none.
            toggleGridBuilder.gameObject.SetActive(recievedNews.Count > 1);
            if (toggles.Count < recievedNews.Count)
            {
                for (int i = 0; i < toggles.Count; i++)
                {
                    // Toggles hidden by an earlier, shorter news list are shown again.
                    if (!toggles[i].gameObject.activeSelf)
                        toggles[i].gameObject.SetActive(true);
                }

                for (int i = toggles.Count; i < recievedNews.Count; i++)
                {
                    GameObject go = Instantiate(newsTogglePrefab);
                    go.transform.SetParent(toggleGridBuilder.transform, false);
                    NewsToggle nt = go.GetComponent<NewsToggle>();
                    nt.onClick = OnToggleClick;
                    // The id is the news index, which the toggle hands back to OnToggleClick.
                    nt.id = i;
                    toggles.Add(nt);
                }
            }
            else
            {
                for (int i = recievedNews.Count; i < toggles.Count; i++)
                {
                    toggles[i].gameObject.SetActive(false);
                }
            }
            toggleGridBuilder.colCount = recievedNews.Count;
            toggleGridBuilder.Build();
        }

        for (int i = 0; i < recievedNews.Count; i++)
        {
            if (!Player.Instance.cache.shownNews.Contains(recievedNews[i].id))
            {
                UpdateNews(i);
                return;
            } 
        }

        UpdateNews(0);
    }

    public void OnRightClick()
    {
        UpdateNews(currentNews + 1);
    }

    public void OnLeftClick()
    {
        UpdateNews(currentNews - 1);
    }

    public void OnToggleClick(int toggleId)
    {
        if (currentNews != toggleId)
            UpdateNews(toggleId);
    }

    void UpdateNews(int newsId)
    {
        currentNews = newsId;
        // The loop runs over the news count rather than the pool, so hidden extra toggles are left
        // untouched.
        for (int i =0; i < recievedNews.Count; i++)
        {
            toggles[i].SetEnabled(i == currentNews);
        }
        newsName.text = recievedNews[currentNews].subject;
        newsName.GetComponent<Localizator>().FitText();
        newsMessage.text = recievedNews[currentNews].body;
        newsScroll.feedRt.anchoredPosition = new Vector2(newsScroll.feedRt.anchoredPosition.x, 0);
        // The cache is saved only the first time an item is viewed.
        if (!Player.Instance.cache.shownNews.Contains(recievedNews[currentNews].id))
        {
            Player.Instance.cache.shownNews.Add(recievedNews[currentNews].id);
            Player.Instance.SaveCache();
        }
        if (recievedNews[currentNews].imageUrl != null)
        {
        }


        // The arrows are hidden at both ends, which keeps OnLeftClick and OnRightClick within the
        // list.
        leftButton.gameObject.SetActive(currentNews != 0);
        rightButton.gameObject.SetActive(currentNews != recievedNews.Count - 1);
    }

    IEnumerator StartParseUrl(string url)
    {
        WWW www = new WWW("http://graph.facebook.com" + url);
        // Yielding the request waits for the download. The texture is passed on only when no error
        // was reported.
        yield return www;
        if (string.IsNullOrEmpty(www.error))
        {
            OnPictureLoaded(url, www.texture);
        }
        yield return null;
    }

    void OnPictureLoaded(string url, Texture2D texture)
    {
        if (texture != null)
        {
            var rect = new Rect(0.0f, 0.0f, texture.width, texture.height);
            var pixelPerUnit = new Vector2(0, 0);
            var sprite = UnityEngine.Sprite.Create(texture, rect, pixelPerUnit);
        }

    }
}
