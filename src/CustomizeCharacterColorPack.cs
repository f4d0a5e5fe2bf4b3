/*
 * Builds one coloured button per colour in a pack by cloning a template button. Each clone is
 * placed beside the template's own slot, and the template is hidden afterwards.
 */
using UnityEngine;
using System.Collections.Generic;

public class CustomizeCharacterColorPack : MonoBehaviour
{
    [SerializeField]
    private GameObject colorButtonTemplate;
    private List<GameObject> colorButtons;

    public void Init(CustomizeCharacter.Category.ColorPack pack)
    {
        for(int i = 0; i < pack.colors.Count; ++i)
        {
            Color color = pack.colors[i];
            GameObject colorButtonObj = GameObject.Instantiate(colorButtonTemplate) as GameObject;
            Vector3 position = this.colorButtonTemplate.transform.localPosition;
            // Each clone moves 60 units further right than the last one, so the third colour (i =
            // 2) sits 120 units right of the template.
            position.x += 60 * i;
            colorButtonObj.transform.localPosition = position;
            GameObjectTools.AddChild(colorButtonTemplate.transform.parent, colorButtonObj.transform);

            UISprite colorButtonSprite = colorButtonObj.GetComponent<UISprite>();
            colorButtonSprite.color = color;
        }

        // The template is only a source for copies, so it is hidden once all clones exist.
        this.colorButtonTemplate.SetActive(false);
    }
}
