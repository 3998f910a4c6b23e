/*
 * A board cell. It parents one item and any number of persons under its anchor objects, toggles
 * its highlight and pattern objects, and reports pointer presses through OnChoose. Attached
 * objects sit at local z -1 so they draw in front of the cell, and detached persons return under
 * the Battle object.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class Cell : MonoBehaviour, IPointerDownHandler {
	public Action<Cell> OnChoose;
	public SpriteRenderer spriteRenderer;
	public SpriteRenderer chessPatternSpriteRenderer;
	public SpriteRenderer randomContentSpriteRenderer;
	public GameObject personAnchor;
	public GameObject itemAnchor;
	public GameObject chessPatern;
	public GameObject randomContent;
	public GameObject availableForStep;
	public GameObject selection;
	public GameObject choosedForJump;

	private Item item;
	private List<Person> persons = new List<Person>();

	public Item AttachedItem {
		get { return item; }
		// Assigning a new item while one is held logs an error and still parents the new one.
		// Assigning null moves the held item to the scene root.
		set {
			if (item != null) {
				if (value != null)
					Debug.LogError("Repeated assign Cell.AttachedItem");
				else
					item.transform.SetParent(null);
			}

			item = value;
			if (item != null) {
				item.transform.SetParent(itemAnchor.transform);
				item.transform.localPosition = new Vector3(0, 0, -1);
			}
		}
	}

	public void AttachPerson(Person person) {
		// Adding a person who is already listed does nothing, so the transform is not moved again.
		if (!persons.Contains(person)) {
			person.transform.SetParent(personAnchor.transform);
			person.transform.localPosition = new Vector3(0, 0, -1);
			
			persons.Add(person);
		}
	}

	public void DetachPerson(Person person) {
		if (persons.Contains(person)) {
			person.transform.SetParent(Battle.Instance.transform);
			persons.Remove(person);
		}
	}

	public void DetachAllPersons() {
		foreach (Person person in persons) {
			person.transform.SetParent(Battle.Instance.transform);
		}
		persons.Clear();
	}

	public bool IsPersonAttached(Person person) {
		bool result = persons.Contains(person);

		return result;
	}

	public int GetAttachedPersonsCount() {
		return persons.Count;
	}

	public Person GetAttachedPerson(int index) {
		Person person = null;
		// An index at or past the count returns null instead of throwing.
		if (index < persons.Count) {
			person = persons[index];
		}
		return person;
	}

	public bool AvailableForStep {
		get { return availableForStep.activeSelf; }
		set { availableForStep.SetActive(value); }
	}

	public bool ChessPattern {
		get { return chessPatern.activeSelf; }
		set { chessPatern.SetActive(value); }
	}

	public void OnPointerDown(PointerEventData eventData) {
		if (OnChoose != null) {
			OnChoose(this);
		}
	}
}
