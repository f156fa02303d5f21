<?xml version="1.0" encoding="utf-8"?>
<!-- The booked slots of an EMIS SlotList as a FHIR DSTU1 bundle of appointments; free and unavailable slots give none. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:param name="Timezone" select="''"/>
  <xsl:param name="AppointmentSessionId"/>
  <xsl:param name="AppointmentSessionDate"/>
  <xsl:param name="AppointmentSessionDisplay"/>

  <xsl:template match="/">
    <xsl:text>{"resourceType":"Bundle","title":"EMIS appointments","entry":[</xsl:text>
    <xsl:for-each select="//*[local-name() = 'Slot'][contains('|Booked|Arrived|Send In|Quiet Send In|Start Call|DNA|Walked Out|Telephone - Not In|Visited - Not In|Left|Visited|Telephone - Complete|', concat('|', *[local-name() = 'Status'], '|'))]">
      <xsl:variable name="id" select="*[local-name() = 'DBID']"/>
      <xsl:variable name="status" select="*[local-name() = 'Status']"/>
      <xsl:variable name="reason" select="normalize-space(*[local-name() = 'Reason'])"/>
      <xsl:variable name="notes" select="normalize-space(*[local-name() = 'Notes'])"/>
      <xsl:if test="position() &gt; 1">,</xsl:if>
      <xsl:text>{"id":"Appointment/</xsl:text><xsl:value-of select="$id"/>
      <xsl:text>","content":{"resourceType":"Appointment","id":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$id"/></xsl:call-template>
      <xsl:text>,"extension":[{"url":"http://fhir.mireto.com/appointmentStatus","valueCode":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$status"/></xsl:call-template>
      <xsl:text>}],"identifier":[{"system":"http://www.e-mis.com/emisopen/MedicalRecord/Slot/Id","value":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$id"/></xsl:call-template>
      <xsl:text>}],"status":"</xsl:text>
      <xsl:choose>
        <xsl:when test="$status = 'Booked'">booked</xsl:when>
        <xsl:when test="$status = 'Arrived' or $status = 'Send In' or $status = 'Quiet Send In' or $status = 'Start Call'">arrived</xsl:when>
        <xsl:when test="$status = 'Left' or $status = 'Visited' or $status = 'Telephone - Complete'">fulfilled</xsl:when>
        <xsl:otherwise>noshow</xsl:otherwise>
      </xsl:choose>
      <xsl:text>"</xsl:text>
      <xsl:if test="$reason != ''">
        <xsl:text>,"reason":{"text":</xsl:text>
        <xsl:call-template name="str"><xsl:with-param name="text" select="$reason"/></xsl:call-template>
        <xsl:text>}</xsl:text>
      </xsl:if>
      <xsl:text>,"start":</xsl:text>
      <xsl:call-template name="instant">
        <xsl:with-param name="date" select="$AppointmentSessionDate"/>
        <xsl:with-param name="time" select="*[local-name() = 'StartTime']"/>
      </xsl:call-template>
      <xsl:text>,"end":</xsl:text>
      <xsl:call-template name="instant">
        <xsl:with-param name="date" select="$AppointmentSessionDate"/>
        <xsl:with-param name="time" select="*[local-name() = 'StartTime']"/>
        <xsl:with-param name="add" select="number(concat('0', *[local-name() = 'SlotLength']))"/>
      </xsl:call-template>
      <xsl:text>,"slot":[{"reference":"Slot/</xsl:text><xsl:value-of select="$id"/>
      <xsl:text>","display":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$AppointmentSessionDisplay"/></xsl:call-template>
      <xsl:text>}]</xsl:text>
      <xsl:if test="$notes != ''">
        <xsl:text>,"comment":</xsl:text>
        <xsl:call-template name="str"><xsl:with-param name="text" select="$notes"/></xsl:call-template>
      </xsl:if>
      <xsl:if test="*[local-name() = 'PatientList']/*[local-name() = 'Patient']">
      <xsl:text>,"participant":[</xsl:text>
      <xsl:for-each select="*[local-name() = 'PatientList']/*[local-name() = 'Patient']">
        <xsl:if test="position() &gt; 1">,</xsl:if>
        <xsl:text>{"type":[{"coding":[{"system":"http://hl7.org/fhir/v3/ParticipationType","code":"ATND","display":"attender"}]}],"actor":{"reference":"Patient/</xsl:text>
        <xsl:value-of select="*[local-name() = 'DBID']"/>
        <xsl:text>","display":</xsl:text>
        <xsl:call-template name="str"><xsl:with-param name="text" select="*[local-name() = 'FullName']"/></xsl:call-template>
        <xsl:text>},"status":"accepted"}</xsl:text>
      </xsl:for-each>
      <xsl:text>]</xsl:text>
      </xsl:if>
      <xsl:text>}}</xsl:text>
    </xsl:for-each>
    <xsl:text>]}</xsl:text>
  </xsl:template>

  <!-- A JSON string: quotes and backslashes escaped, line breaks and tabs as spaces. -->
  <xsl:template name="str">
    <xsl:param name="text"/>
    <xsl:text>"</xsl:text>
    <xsl:call-template name="replace">
      <xsl:with-param name="text">
        <xsl:call-template name="replace">
          <xsl:with-param name="text" select="translate($text, '&#10;&#13;&#9;', '   ')"/>
          <xsl:with-param name="from" select="'\'"/>
          <xsl:with-param name="to" select="'\\'"/>
        </xsl:call-template>
      </xsl:with-param>
      <xsl:with-param name="from" select="'&quot;'"/>
      <xsl:with-param name="to" select="'\&quot;'"/>
    </xsl:call-template>
    <xsl:text>"</xsl:text>
  </xsl:template>

  <xsl:template name="replace">
    <xsl:param name="text"/>
    <xsl:param name="from"/>
    <xsl:param name="to"/>
    <xsl:choose>
      <xsl:when test="contains($text, $from)">
        <xsl:value-of select="concat(substring-before($text, $from), $to)" disable-output-escaping="yes"/>
        <xsl:call-template name="replace">
          <xsl:with-param name="text" select="substring-after($text, $from)"/>
          <xsl:with-param name="from" select="$from"/>
          <xsl:with-param name="to" select="$to"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text" disable-output-escaping="yes"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- A dd/MM/yyyy date and an HH:mm time, plus minutes, as a FHIR instant in the given time zone. -->
  <xsl:template name="instant">
    <xsl:param name="date"/>
    <xsl:param name="time"/>
    <xsl:param name="add" select="0"/>
    <xsl:variable name="minutes" select="substring($time, 1, 2) * 60 + substring($time, 4, 2) + $add"/>
    <xsl:value-of select="concat('&quot;', substring($date, 7, 4), '-', substring($date, 4, 2), '-', substring($date, 1, 2), 'T',
      format-number(floor($minutes div 60) mod 24, '00'), ':', format-number($minutes mod 60, '00'), ':00', $Timezone, '&quot;')"/>
  </xsl:template>
</xsl:stylesheet>
