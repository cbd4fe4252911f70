namespace TelmeVo {
    internal sealed partial class LauncherForm {
        /// <summary>
        /// Drops the sessions whose process has exited, shows the rest in the list with the
        /// selected one kept, and updates the summary, the placeholder and the login button text.
        /// </summary>
        private void RefreshSessions(){
            _sessions.RemoveAll(delegate(GameSession session){ try{ return session.Process==null || session.Process.HasExited; }catch{ return true; } });
            GameSession selected=SelectedSession();
            _sessionList.BeginUpdate();
            _sessionList.Items.Clear();
            foreach(GameSession session in _sessions) _sessionList.Items.Add(session);
            _sessionList.EndUpdate();
            if(selected!=null && _sessions.Contains(selected)) _sessionList.SelectedItem=selected;
            _sessionSummary.Text=_sessions.Count+" phiên online";
            _sessionList.UpdatePlaceholder();
            if(_loginButton.Enabled) _loginButton.Text=_sessions.Count==0?"▶  VÀO GAME NGAY":"+  MỞ THÊM TÀI KHOẢN";
        }
    }
}
