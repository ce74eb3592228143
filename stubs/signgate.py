#!/usr/bin/env python3
"""Stand-in for the SignGate gateway, the sign-in and data service that the agent calls.

Not the real gateway: a small server on 127.0.0.1 that answers what selletia.Utils.ClientServiceBase
posts (JSON to /api/<controller>/<action>), computed from the request and a data file:
  SignGate/WA_SQ_Sys_User_Login  checks the account and answers, in the first info entry's Remark,
                                 "address|GwUserCode|GwPassword|WAUserCode|WAUserPassword" for the
                                 request's NetworkID, its own address first, then those of the
                                 network's values that the data file holds (none for NET03).
  Common/WA_Common_GetDTime      the current UTC time, "yyyy-MM-dd HH:mm:ss", in the Remark.
  MstOrgCKS/WA_Mst_OrgCKS_Get    the Mst_OrgCKS rows that match Ft_WhereClause, paged by
  MstNNT/WA_Mst_NNT_Get          Ft_RecordStart and Ft_RecordCount; likewise the Mst_NNT rows.
A wrong account answers an error in Lst_c_K_DT_SysError (and its code in the info entry).

Usage: python3 stubs/signgate.py PORT [DATA_FILE]   (DATA_FILE defaults to stubs/signgate.json)
"""
import datetime
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# One condition as StringBuilder.AddWhereClause writes it: Table.Column = 'value', quotes doubled.
CONDITION = re.compile(r"\s*(?:\w+\.)?(\w+)\s*=\s*'((?:[^']|'')*)'\s*(AND\b|$)", re.IGNORECASE)


class GatewayError(Exception):
    def __init__(self, code, detail):
        super().__init__(code)
        self.code, self.detail = code, detail


def parse_where(clause):
    """[(column, value), ...] of a where clause; anything else is an error."""
    conditions, position = [], 0
    while position < len(clause.strip()):
        match = CONDITION.match(clause, position)
        if not match:
            raise GatewayError("ErrSys_WhereClauseInvalid", clause)
        conditions.append((match.group(1), match.group(2).replace("''", "'")))
        position = match.end()
    return conditions


def select(rows, request):
    conditions = parse_where(request.get("Ft_WhereClause") or "")
    found = [row for row in rows if all(str(row.get(column, "")) == value for column, value in conditions)]
    start = int(request.get("Ft_RecordStart") or 0)
    count = int(request.get("Ft_RecordCount") or len(found))
    return found[start:start + count], len(found)


class Gateway(BaseHTTPRequestHandler):
    data = {}

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        route = self.path.strip("/").split("/")
        info = {"Tid": request.get("Tid")}
        answer = {"c_K_DT_Sys": {"Lst_c_K_DT_SysInfo": [info], "Lst_c_K_DT_SysError": [], "Lst_c_K_DT_SysWarning": []}}
        try:
            if route[:1] != ["api"] or len(route) != 3:
                return self.send_json(404, {"Message": "No route " + self.path})
            action = route[1] + "/" + route[2]
            if action == "SignGate/WA_SQ_Sys_User_Login":
                info["Remark"] = self.login(request)
                answer["Lst_MstSv_Sys_User"] = []
            else:
                self.check_network_account(request)
                if action == "Common/WA_Common_GetDTime":
                    info["Remark"] = datetime.datetime.utcnow().strftime("%Y-%m-%d %H:%M:%S")
                elif action in ("MstOrgCKS/WA_Mst_OrgCKS_Get", "MstNNT/WA_Mst_NNT_Get"):
                    table = "Mst_OrgCKS" if route[1] == "MstOrgCKS" else "Mst_NNT"
                    rows, total = select(self.data.get(table, []), request)
                    answer["Lst_" + table] = rows
                    answer["MySummaryTable"] = {"MyCount": total}
                else:
                    return self.send_json(404, {"Message": "No action " + action})
        except GatewayError as error:
            info["ErrorCode"] = error.code
            answer["c_K_DT_Sys"]["Lst_c_K_DT_SysError"].append({"PCode": error.code, "PVal": error.detail})
        self.send_json(200, answer)

    def login(self, request):
        account = self.data["account"]
        if any(request.get(name) != value for name, value in account.items()):
            raise GatewayError("ErrSys_UserLoginFail", "WAUserCode = " + str(request.get("WAUserCode")))
        network = self.data["networks"].get(request.get("NetworkID") or "")
        if network is None:
            raise GatewayError("ErrSys_NetworkNotFound", "NetworkID = " + str(request.get("NetworkID")))
        address = "http://127.0.0.1:%d/" % self.server.server_address[1]
        return "|".join([address] + [network[name] for name in ("GwUserCode", "GwPassword", "WAUserCode", "WAUserPassword") if name in network])

    def check_network_account(self, request):
        """The calls after the login carry a network's gateway account."""
        for network in self.data["networks"].values():
            if "GwUserCode" in network and request.get("GwUserCode") == network["GwUserCode"] and request.get("GwPassword") == network["GwPassword"]:
                return
        raise GatewayError("ErrSys_UserLoginFail", "GwUserCode = " + str(request.get("GwUserCode")))

    def send_json(self, status, body):
        payload = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)


def main():
    port = int(sys.argv[1])
    data_file = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "signgate.json")
    with open(data_file, encoding="utf-8") as stream:
        Gateway.data = json.load(stream)
    ThreadingHTTPServer(("127.0.0.1", port), Gateway).serve_forever()


if __name__ == "__main__":
    main()
