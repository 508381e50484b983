/*
 * Drives the thermostat tab, which is present only when settings contain THERMO. It covers
 * selecting among four thermostats, editing one as a user would, removing items, and writing all
 * four to the module and reading them back. EditThermostat1 and AssertThermostat1 are a matched
 * pair: the second checks every control the first sets, so a test can prove an edit survived a
 * switch or a write and read. The module keeps thermostat frames under slot * 256 + part, answers
 * 0x82 reads from them and stores 0x72 writes in them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CommunicatorCS.Tests
{
    public class ThermostatTests : FormTest
    {
        private CheckBox Chb(string name) { return C<CheckBox>(name); }

        private void AddEntryPoint(int hour, int minute, params int[] days)
        {
            CheckedListBox wd = C<CheckedListBox>("chbl_th_ms_wd");
            // Every box is set, checked or cleared, so days from an earlier call do not carry
            // over; the expected labels show index 0 as Mon, 2 as Wed and 5 as Sat.
            for (int i = 0; i < 7; i++) wd.SetItemChecked(i, days.Contains(i));
            // Only hour and minute appear in the times label, as "07:30".
            C<DateTimePicker>("dtp_th_ms_time").Value = new DateTime(2026, 1, 5, hour, minute, 0);
            Click("btn_th_ms_tim_add_Click");
        }

        /// <summary>Edits thermostat 1 as a user would on the thermostat tab.</summary>
        private void EditThermostat1()
        {
            Cbx("cbx_th_sel").SelectedIndex = 0;
            Chb("chb_th_en").Checked = true;
            C<RadioButton>("rb_th_heat").Checked = true;
            Cbx("cbx_th_vac_t").SelectedItem = "-10";
            Cbx("cbx_th_t_z").SelectedItem = "Z05";
            Chb("chb_th_p1").Checked = true;
            Chb("chb_th_p3").Checked = true;
            // Each PGM is selected and then added; the label lists the numbers without the PGM
            // prefix, joined by "; ", giving "01; 03".
            foreach (string pgm in new[] { "PGM01", "PGM03" })
            {
                Cbx("cbx_th_pgm_add").SelectedItem = pgm;
                Click("btn_th_pgm_add_Click");
            }
            Cbx("cbx_th_hister").SelectedItem = "4";
            Chb("chb_th_ms_en").Checked = true;
            Cbx("cbx_th_ms_t").SelectedItem = "22";
            Cbx("cbx_th_ms_pgm").SelectedItem = "PGM02";
            // Adds 07:30 on Mon and Wed, then 18:00 on Sat.
            AddEntryPoint(7, 30, 0, 2);
            AddEntryPoint(18, 0, 5);
            Chb("chb_th_mn_en").Checked = true;
        }

        private void AssertThermostat1()
        {
            Assert.Equal(0, Cbx("cbx_th_sel").SelectedIndex);
            Assert.True(Chb("chb_th_en").Checked);
            Assert.True(C<RadioButton>("rb_th_heat").Checked);
            Assert.Equal("-10", Cbx("cbx_th_vac_t").SelectedItem);
            Assert.Equal("Z05", Cbx("cbx_th_t_z").SelectedItem);
            // Only partitions 1 and 3 were checked.
            Assert.Equal(new[] { true, false, true, false }, new[] { "chb_th_p1", "chb_th_p2", "chb_th_p3", "chb_th_p4" }.Select(n => Chb(n).Checked));
            Assert.Equal("01; 03", C<Label>("lb_th_pgm").Text);
            Assert.Equal("4", Cbx("cbx_th_hister").SelectedItem);
            Assert.True(Chb("chb_th_ms_en").Checked);
            Assert.Equal("22", Cbx("cbx_th_ms_t").SelectedItem);
            Assert.Equal("PGM02", Cbx("cbx_th_ms_pgm").SelectedItem);
            Assert.Equal("07:30 (Mon, Wed); 18:00 (Sat)", C<Label>("lb_th_ms_times").Text);
            Assert.True(Chb("chb_th_mn_en").Checked);
            // EditThermostat1 never touches chb_th_ma_en, so it must still be off.
            Assert.False(Chb("chb_th_ma_en").Checked);
        }

        [Fact]
        public void Read_ListsFourDisabledThermostatsAndShowsTheSelectedOne()
        {
            OpenAndRead("THERMO\n", m =>
            {
                // GetData splits the thermostat into FrameCount frames, each stored under slot 2,
                // for example part 1 at 2 * 256 + 1 = 513. Slots 0, 1 and 3 get no frames, so the
                // module answers them with zeroed frames that echo slot and part.
                Thermostat th = new Thermostat { Zone = 4, Hister = 3 };
                for (byte part = 0; part < Thermostat.FrameCount; part++) m.Thermostats[2 * 256 + part] = th.GetData()[part];
            });
            Assert.Equal(new[] { "Thermostat 1", "Thermostat 2", "Thermostat 3", "Thermostat 4" }, Cbx("cbx_th_sel").Items.Cast<string>());
            // f_Enabled is never set on the preset thermostat, so all four read as disabled.
            Assert.All(C<AllData>("priimami").termostatai, th => Assert.False(th.f_Enabled));
            Assert.Equal(0, Cbx("cbx_th_sel").SelectedIndex);
            Cbx("cbx_th_sel").SelectedIndex = 2;
            Assert.False(Chb("chb_th_en").Checked);
            // Zone 4 shows as "Z05": the stored zone counts from zero and the list from one, while
            // Hister 3 shows as "3".
            Assert.Equal("Z05", Cbx("cbx_th_t_z").SelectedItem);
            Assert.Equal("3", Cbx("cbx_th_hister").SelectedItem);
        }

        [Fact]
        public void Edit_SurvivesSwitchingToAnotherThermostatAndBack()
        {
            OpenAndRead("THERMO\n");
            EditThermostat1();
            // Thermostat 2 shows its own, disabled values; switching back must restore thermostat
            // 1's edit, which was never written.
            Cbx("cbx_th_sel").SelectedIndex = 1;
            Assert.False(Chb("chb_th_en").Checked);
            Cbx("cbx_th_sel").SelectedIndex = 0;
            AssertThermostat1();
        }

        [Fact]
        public void RemoveButtons_TakeTheLastItem_EntryWithoutWeekdayAddsNothing()
        {
            OpenAndRead("THERMO\n");
            EditThermostat1();
            // No weekday is checked, so this entry must leave the label unchanged.
            AddEntryPoint(9, 0);
            Assert.Equal("07:30 (Mon, Wed); 18:00 (Sat)", C<Label>("lb_th_ms_times").Text);
            // Each remove button drops the last item: first the 18:00 entry, then PGM 03.
            Click("btn_th_ms_tim_rem_Click");
            Assert.Equal("07:30 (Mon, Wed)", C<Label>("lb_th_ms_times").Text);
            Click("btn_th_pgm_rem_Click");
            Assert.Equal("01", C<Label>("lb_th_pgm").Text);
        }

        [Fact]
        public void Write_SendsEveryThermostatFrameAndReadsBackTheEdit()
        {
            OpenAndRead("THERMO\n");
            EditThermostat1();
            // Frames sent before this point are skipped, so only the write and its read-back are
            // checked.
            int n = Sent().Count;
            Click("buttonWR_Click");
            WaitStatus("Reading complete");
            // Each 0x72 frame is keyed slot * 256 + part; they must go out slot by slot, parts 0
            // to FrameCount - 1, each once.
            var frames = Sent().Skip(n).Where(f => f[0] == 0x72).Select(f => f[1] * 256 + f[2]);
            Assert.Equal(Enumerable.Range(0, 4).SelectMany(nr => Enumerable.Range(0, Thermostat.FrameCount).Select(part => nr * 256 + part)), frames);
            // The module holds one frame per slot and part, 4 * FrameCount in all, so every key
            // arrived.
            Assert.Equal(4 * Thermostat.FrameCount, Module.Thermostats.Count);
            // The controls now show thermostat 1 as read back from the module after the write.
            AssertThermostat1();
        }

        [Fact]
        public void WithoutThermo_NoTabAndNoThermostatFrames()
        {
            OpenAndRead();
            Assert.DoesNotContain(C<TabPage>("tabPage5"), C<TabControl>("tabControl1").TabPages.Cast<TabPage>());
            Click("buttonWR_Click");
            WaitStatus("Reading complete");
            // Without THERMO the write and its read-back send neither 0x82 nor 0x72.
            Assert.DoesNotContain(Sent(), f => f[0] == 0x82 || f[0] == 0x72);
        }
    }
}
