/*
 * A debug window that prints the first touch, frame by frame, into a fixed set of child Text rows,
 * and adds summary statistics when the touch ends. LateUpdate drives it: a frame with no touches
 * arms the window, and the first touch after that clears the rows. Each touched frame is logged by
 * Log, and an ended or cancelled touch triggers CalcStats. Log sums movement two ways, from
 * Unity's deltaPosition and deltaTime and from position differences with real-time stamps, and
 * CalcStats prints both with average velocities. Writing stops silently once the rows run out.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class TouchLogWindow : Window
{
	public enum MeasurementMode
	{
		Pixels,
		Millimetres
	}
	
	/// <summary>
	/// Records for drawing.
	/// </summary>
	public List<Text> records = new List<Text>();
	public MeasurementMode Mode = MeasurementMode.Pixels;
	
	private Vector2 summaryOffsetByDelta = Vector2.zero;
	private Vector2 summaryOffsetByPosition = Vector2.zero;
	private Vector2 prevTouchPosition;
	private float prevTouchTimeStamp;
	private float summaryTimeByDelta;
	private float summaryTimeByStamps;
	/// <summary>
	/// Index of the next Text row to write; Clear resets it to zero and every write advances it.
	/// </summary>
	private int recordToFillIndex = 0;
	
	/// <summary>
	/// Stays false after OnOpen until a frame with no touches is seen, so a touch already held when
	/// the window opens is not logged.
	/// </summary>
	private bool prepared = false;
	
	private bool wasNoTouchesBefore = true;
	
	private bool statsAdded = false;   
	private List<string> infoAfterStats = new List<string>();
	
	private float Translate(float input)
	{
		// Converts pixels to millimetres through dots per inch: at 254 dpi, 100 px becomes 100 /
		// 254 * 25.4 = 10 mm.
		float translated = Mode == MeasurementMode.Millimetres ? input / Screen.dpi * 25.4f : input;
		
		return translated;
	}
	
	void Awake()
	{
		// Get Text from children
		for (int i = 0; i < this.transform.childCount; i++)
		{
			// Only direct children are searched, in hierarchy order, which fixes the order of the
			// rows.
			Text text = this.transform.GetChild(i).gameObject.GetComponent<Text>();
			
			if(text != null) { records.Add(text); }
		}
	}
	
	public override void OnOpen()
	{
		base.OnOpen();
		
		Clear();
		
		prepared = false;
	}
	
	public void Clear()
	{
		summaryOffsetByDelta = Vector2.zero;
		summaryOffsetByPosition = Vector2.zero; 
		
		summaryTimeByDelta = 0f;
		summaryTimeByStamps = 0f;
		
		recordToFillIndex = 0;
		
		for (int i = 0; i < records.Count; i++)
		{
			records[i].text = string.Empty;
		}
		
		statsAdded = false;
		infoAfterStats.Clear();
	}
	
	 
	void LateUpdate()
	{
		if (Input.touchCount <= 0)
		{
			wasNoTouchesBefore = true;
			prepared = true;
			return;
		}
		
		if (prepared == false)
		{
			return;
		}
		
		// The first touched frame after a release starts a new gesture, so earlier rows and sums
		// are wiped.
		if (wasNoTouchesBefore)
		{
			Clear();
		}
		
		var touch0 = Input.GetTouch(0);
		
		Log(touch0);
		
		if (touch0.phase == TouchPhase.Ended || touch0.phase == TouchPhase.Canceled)
		{
			CalcStats();
		}
		
		wasNoTouchesBefore = false;
	}
	
	/// <summary>
	/// Touch to log in a console.
	/// </summary>
	public void Log(Touch touch)
	{
		if (recordToFillIndex >= records.Count)
		{
			return;
		}
		
		// Began writes a header row with the mode name and resets the previous position and time
		// stamp, so the gesture's first differences are measured from its start.
		if(touch.phase == TouchPhase.Began)
		{
			prevTouchPosition = touch.position;
			prevTouchTimeStamp = Time.realtimeSinceStartup;
			
			records[recordToFillIndex].text = Mode.ToString();
			records[recordToFillIndex].color = new Color(0.2f, 0.6f, 0.6f);
			
			if ((++recordToFillIndex) >= records.Count)
			{
				return;
			}
		}
		
		string format = Mode == MeasurementMode.Pixels ? "{0}  {1,6:0.0}, {2,6:0.0}  ({3,6:0.0}, {4,6:0.0})  dt:{5,5:0.000}" : "{0}  {1,5:0.00}, {2,5:0.00}  ({3,5:0.00}, {4,5:0.00})  dt:{5,5:0.000}";
		
		// Keeps the first three letters of the phase name, for example "Mov" for Moved or "Sta"
		// for Stationary.
		string phases = touch.phase.ToString().Substring(0, 3);
		records[recordToFillIndex].text = string.Format(format,
			phases,
			Translate(touch.position.x), Translate(touch.position.y),
			Translate(touch.deltaPosition.x), Translate(touch.deltaPosition.y),
			touch.deltaTime
			);
		
		if(touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
		{
			records[recordToFillIndex].color = Color.green * 0.8f;
		}
		
		else if(touch.phase == TouchPhase.Stationary)
		{
			records[recordToFillIndex].color = Color.gray;
		}
		
		else if(touch.phase == TouchPhase.Moved)
		{
			records[recordToFillIndex].color = Color.magenta * 0.8f;
		}
		
		// The sums are updated only while a row is still free, so once the rows run out the totals
		// stop growing too.
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		summaryOffsetByDelta += touch.deltaPosition;
		summaryTimeByDelta += touch.deltaTime;
		
		summaryOffsetByPosition += touch.position - prevTouchPosition;
		summaryTimeByStamps += (Time.realtimeSinceStartup - prevTouchTimeStamp);
		
		prevTouchPosition = touch.position;
		prevTouchTimeStamp = Time.realtimeSinceStartup;
	}
	
	public string FormatVector(string title, Vector2 vector)
	{
		return string.Format("{0} {1:0.00}, {2:0.00}", title, Translate(vector.x), Translate(vector.y));
	}
	
	public void CalcStats()
	{
		// This first increment leaves one blank row between the touch log and the stats.
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		records[recordToFillIndex].text = string.Format("By delta");
		records[recordToFillIndex].color = new Color(0.2f, 0.6f, 0.6f);
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		records[recordToFillIndex].text = FormatVector("sumOffset", summaryOffsetByDelta);
		records[recordToFillIndex].color = Color.green * 0.7f;
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		records[recordToFillIndex].text = string.Format("sumTime {0:0.000}", summaryTimeByDelta);
		records[recordToFillIndex].color = Color.green * 0.7f;
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		// A total time of zero would divide by zero, so the row shows "avVelocity NaN" instead.
		if(summaryTimeByDelta > 0f)
		{
			// For example, a summed offset of (30, 0) px over 0.5 s gives (60, 0) px per second,
			// which FormatVector converts like any offset.
			var averageVelocity = summaryOffsetByDelta / summaryTimeByDelta;
			
			records[recordToFillIndex].text = FormatVector("avVelocity", averageVelocity);
		}
		
		else
		{
			records[recordToFillIndex].text = "avVelocity NaN";
		}
			
		records[recordToFillIndex].color = new Color(0.4f, 0.4f, 1.0f);
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		// The second increment leaves a blank row between the two blocks.
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		records[recordToFillIndex].text = string.Format("By position");
		records[recordToFillIndex].color = new Color(0.2f, 0.6f, 0.6f);
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		records[recordToFillIndex].text = FormatVector("sumOffset", summaryOffsetByPosition);
		records[recordToFillIndex].color = Color.green * 0.7f;
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		records[recordToFillIndex].text = string.Format("sumTime {0:0.000}", summaryTimeByStamps);
		records[recordToFillIndex].color = Color.green * 0.7f;
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		if(summaryTimeByStamps > 0f)
		{
			var averageVelocity = summaryOffsetByPosition / summaryTimeByStamps;
			
			records[recordToFillIndex].text = FormatVector("avVelocity", averageVelocity);
		}
		
		else
		{
			records[recordToFillIndex].text = "avVelocity NaN";
		}
		
		records[recordToFillIndex].color = new Color(0.4f, 0.4f, 1.0f);
		
		if ((++recordToFillIndex) >= records.Count)
		{
			return;
		}
		
		// This is set only when every stats row fit; otherwise AddAfterStats keeps queuing its
		// lines.
		statsAdded = true;
		
		if(infoAfterStats.Count > 0)
		{
			for (int i = 0; i < infoAfterStats.Count; i++)
			{
				if(recordToFillIndex >= records.Count) { return; }
				
				records[recordToFillIndex].text = infoAfterStats[i];
				records[recordToFillIndex].color = new Color(0.6f, 0.6f, 0.9f);
				
				++recordToFillIndex;
			}
		}
	}
	
	public void AddAfterStats(string info)
	{
		// Until the stats are printed, lines are held so they land below them; after that they go
		// straight to the next free row.
		if(statsAdded)
		{
			if(recordToFillIndex >= records.Count) { return; }
			
			records[recordToFillIndex].text = info;
			records[recordToFillIndex].color = new Color(0.6f, 0.6f, 0.9f);
			
			++recordToFillIndex;
		}
		
		else
		{
			infoAfterStats.Add(info);
		}
	}
}
