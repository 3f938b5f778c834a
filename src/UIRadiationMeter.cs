/*
 * Once per second, after a one-second delay, reads the local player's controllable entity and
 * shows its radiation dose on a small label. When the entity is taking radiation damage, a larger
 * warning label is also shown, coloured along a gradient by how that damage compares with 3% of
 * max HP. Nothing updates while the loading screen is visible, and with no entity the dose and
 * damage count as zero.
 */
using UnityEngine;

public class UIRadiationMeter : MonoBehaviour
{
    public UILabel lowLabel;
    public UIWidget highRoot;
    public UILabel highLabel;
    public Gradient gradient;

    private void Start ()
    {
        if (highRoot != null) highRoot.alpha = 0;
        InvokeRepeating("PeriodicCheck", 1f, 1f);
    }

    void PeriodicCheck ()
    {
        if (UILoadingScreen.isVisible)
            return;
        var veh = ControllableEntity.mine;
        var dose = 0.0;
        var dmg = 0.0;
        var maxHP = 1000.0;

        if (veh != null)
        {
            dose = veh.radiation.x + veh.radiation.y;
            dmg = veh.CalculateRadiationDamage();
            maxHP = veh.maxHP;
        }

        string msg;

        // Dose is treated as mSv. For example, 2500 becomes 2.5 and prints as "2.5 Sv", and 0.02
        // becomes 20 and prints as "20 uSv".
        if (dose > 1000.0)
        {
            dose /= 1000.0;
            msg = Print(dose) + " Sv";
        }
        else if (dose < 1.0)
        {
            dose *= 1000.0;
            msg = Print(dose) + " uSv";
        }
        else
        {
            msg = Print(dose) + " mSv";
        }

        if (lowLabel != null)
        {
            lowLabel.text = "(RAD) " + msg;
            lowLabel.alpha = 1f;
        }

        if (highRoot != null)
        {
            if (dmg > 0.0)
            {
                // With 1000 max HP the limit is 30. Damage of 40 shows the bracketed text at the
                // gradient's end in size 30, and damage of 15 samples the gradient at 0.5.
                var limit = maxHP * 0.03;

                if (dmg > limit)
                {
                    highLabel.text = "/!\\ " + msg + " /!\\";
                    highLabel.color = gradient.Evaluate(1f);
                    highLabel.fontSize = 30;
                }
                else
                {
                    highLabel.text = msg;
                    highLabel.color = gradient.Evaluate((float)(dmg / limit));
                    highLabel.fontSize = (dmg < 0.25) ? 20 : 24;
                }
                highRoot.alpha = 1f;
            }
            else highRoot.alpha = 0f;
        }
    }

    private static string Print (double val)
    {
        // Decimals drop as values grow: 0.005 gives "0.005", 3.14 gives "3.1" and 123.4 gives
        // "123".
        if (val < 0.001) return "0";
        if (val < 0.01) return val.ToString("N3");
        if (val < 0.1) return val.ToString("N2");
        if (val < 10.0) return val.ToString("N1");
        return val.ToString("N0");
    }
}
